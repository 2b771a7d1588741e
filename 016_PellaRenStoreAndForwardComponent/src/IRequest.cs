using System;
using PellaRen.StoreAndForwardComponent.Enums;

namespace PellaRen.StoreAndForwardComponent
{
    /// <summary>
    /// The facts of a request that the offline rules decide on.
    /// </summary>
    public interface IRequest
    {
        SafMode SafMode { get; }
        decimal Amount { get; }
        string CardType { get; }
        string EntryMode { get; }
        bool HasOnlinePin { get; }
        bool HasUnencryptedCardInfo { get; }
        decimal FloorLimit { get; }
        bool ApplyFloorLimit { get; }

        /// <summary>
        /// First day of the expiry month; DateTime.MinValue when unknown.
        /// </summary>
        DateTime ExpiryDate { get; }

        string RequestType { get; }
    }
}
