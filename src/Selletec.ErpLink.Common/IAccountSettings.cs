namespace Selletec.ErpLink
{
    /// <summary>
    /// Settings that hold the customer's account.
    /// </summary>
    public interface IAccountSettings<TAccountSettings>
    {
        /// <summary>
        /// Passed to ServiceAgent; null when Settings.xml has no Account.
        /// </summary>
        TAccountSettings Account { get; }
    }
}
