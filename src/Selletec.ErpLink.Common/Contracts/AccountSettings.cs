namespace Selletec.ErpLink.Contracts
{
    /// <summary>
    /// Settings of the customer's account on the Selletec service.
    /// </summary>
    public class AccountSettings
    {
        /// <summary>
        /// Address of the account, ending with a slash.
        /// </summary>
        public string Url { get; set; }
    }
}
