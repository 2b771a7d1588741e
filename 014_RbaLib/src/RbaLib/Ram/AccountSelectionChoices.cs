namespace RbaLib.Ram
{
    /// <summary>
    /// The types of accounts that may be requested when prompting the consumer to select an account
    /// </summary>
    internal static class AccountSelectionChoices
    {

        /// <summary>
        /// Gets the prompt matching the given account type
        /// </summary>
        /// <param name="type">Account choice type to get the prompt for</param>
        /// <returns>Returns a valid account prompt</returns>
        internal static RamLib.RamMsrDevice.RamPrompt GetPrompt(AccountTypes type)
        {
            // Only Checking, Savings and Debit get their own prompt.
            switch (type)
            {
                case AccountTypes.Checking:
                    return RamLib.RamMsrDevice.RamPrompt.Checking;
                case AccountTypes.Savings:
                    return RamLib.RamMsrDevice.RamPrompt.Savings;
                case AccountTypes.Debit:
                    return RamLib.RamMsrDevice.RamPrompt.Debit;

                // Unknown and any value not listed here, including future enum members, fall back
                // to the Credit prompt, so this method always returns a prompt and never throws.
                case AccountTypes.Unknown:
                case AccountTypes.Credit:
                default:
                    return RamLib.RamMsrDevice.RamPrompt.Credit;
            }
        }
    }
}
