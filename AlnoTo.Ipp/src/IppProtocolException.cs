namespace AlnoTo.Ipp;

/// <summary>IPP の応答不備を表す例外。</summary>
public sealed class IppProtocolException(string message) : Exception(message);
