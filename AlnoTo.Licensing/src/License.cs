/*
 * Defines the result codes of a license check, whether something needs a license, and what a
 * license is bound to.
 */
namespace AlnoTo.Licensing;
using AlnoTo.Krypto;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

public enum LicenseStatus{
	/// <summary>
	/// Ok is zero, so default(LicenseStatus) reads as Ok.
	/// </summary>
	Ok,
	Malformed,
	BadSignature,
	Expired,
	MachineMismatch,
	Unbounded,
	FeatureNotIncluded,
	NoLicense,
	TrialActive,
	TrialExpired
}
public enum LicenseRequirement{
	Free,
	Licensed
}
public enum LicenseBinding{
	Person,
	Machine
}
