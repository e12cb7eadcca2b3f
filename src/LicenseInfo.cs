using System;

namespace StopList
{
    /// <summary>
    /// Лицензия, как она хранится в license.json
    /// </summary>
    public class LicenseInfo
    {
        public DateTime ExpirationDate { get; set; }
        public string Signature { get; set; }
    }
}
