namespace melmelor
{
    /// <summary>
    /// Values 0 to 3 follow declaration order and must match the table below. Per that table, the
    /// number itself is passed as the PINBypassCFG value, not a byte array.
    /// </summary>
    public enum PinByPassOption
    {
        /* Used with sendCommand, input params, Parameter.PINBypassCFG (286)
         * Parameter used with sendcommand, should be the value and not the byte array
         * Value	Description		
         * 0	PinByPassOptionDefault					
         * 1	PinByPassOptionNotAllowed					
         * 2	PinByPassOptionAllowedEnterKey					
         * 3	PinByPassOptionAllowedRedKey
         */

        PinByPassOptionDefault,
        /// <summary>
        /// Value 1.
        /// </summary>
        PinByPassOptionNotAllowed,
        /// <summary>
        /// Value 2.
        /// </summary>
        PinByPassOptionAllowedEnterKey,
        /// <summary>
        /// Value 3.
        /// </summary>
        PinByPassOptionAllowedRedKey
    }
}
