namespace Vampirizm.Conversion
{
    // Sent over RPC as an int.
    public enum BiteConversionResult
    {
        Converted,
        Refused,
        AlreadyVampire,
        Disabled,
        Unavailable,
        Failed
    }
}
