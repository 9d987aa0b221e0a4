using System;

namespace ShopQuote.Core.Data;

/// <summary>An application-level data failure with a user-displayable message.</summary>
public sealed class ShopDataException : Exception
{
    /// <summary>
    /// The message reaches Exception.Message unchanged, so word it for the user.
    /// </summary>
    public ShopDataException(string message) : base(message) { }
}
