// Stand-in for the host's plug-in API: the restaurant and the terminal group the plug-in runs in.
using System;

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        Guid? DepartmentId { get; }
        string LegalAddress { get; }
        string Address { get; }
        string LegalName { get; }
        string CompanyName { get; }
        string TaxId { get; }
        string DepartmentCode { get; }
        string IikoUid { get; }
        string RegistrationNumber { get; }
    }

    public sealed class Restaurant : IRestaurant
    {
        public Guid? DepartmentId { get; set; }
        public string LegalAddress { get; set; }
        public string Address { get; set; }
        public string LegalName { get; set; }
        public string CompanyName { get; set; }
        public string TaxId { get; set; }
        public string DepartmentCode { get; set; }
        public string IikoUid { get; set; }
        public string RegistrationNumber { get; set; }
    }

    public interface ITerminalsGroup
    {
        string Name { get; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public string Name { get; set; }
    }
}
