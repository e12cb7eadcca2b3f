using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
 
namespace StopList
{
}
