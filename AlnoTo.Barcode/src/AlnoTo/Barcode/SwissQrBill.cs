namespace AlnoTo.Barcode;

/// <summary>
/// Represents the data encoded in a Swiss QR payment code.
/// </summary>
public sealed class SwissQrBill
{
    /// <summary>
    /// The currency defaults to CHF, so a new bill has a currency without the caller setting one.
    /// </summary>
    private string currency = SwissQrBillCurrency.Chf;

    /// <summary>
    /// Gets or sets the creditor account.
    /// </summary>
    public string Iban { get; set; }

    /// <summary>
    /// Gets or sets the creditor address.
    /// </summary>
    public SwissQrAddress Creditor { get; set; }

    /// <summary>
    /// Gets or sets the ultimate creditor address.
    /// </summary>
    public SwissQrAddress? UltimateCreditor { get; set; }

    /// <summary>
    /// Gets or sets the payment amount.
    /// </summary>
    public decimal? Amount { get; set; }

    /// <summary>
    /// Gets or sets the currency code. Defaults to <see cref="SwissQrBillCurrency.Chf" />.
    /// </summary>
    public string Currency
    {
        get => currency;
        // The setter stores the value as given, null included. No check on the currency code is
        // made here.
        set => currency = value;
    }

    /// <summary>
    /// Gets or sets the ultimate debtor address.
    /// </summary>
    public SwissQrAddress? UltimateDebtor { get; set; }

    /// <summary>
    /// Gets or sets the reference category.
    /// </summary>
    public SwissQrReferenceType ReferenceType { get; set; }

    /// <summary>
    /// Gets or sets the reference.
    /// </summary>
    public string? Reference { get; set; }

    /// <summary>
    /// Gets or sets the unstructured message.
    /// </summary>
    public string? UnstructuredMessage { get; set; }

    /// <summary>
    /// Gets or sets text used by the account holder to identify the payment.
    /// </summary>
    public string? BillingInformation { get; set; }

    /// <summary>
    /// Gets alternative processing procedures.
    /// </summary>
    public IList<string> AlternativeProcedures { get; } = [];
}
