/*
 * Declares license value types: a byte flag set of features, whose AllMain combines the three
 * lowest bits, plus license kinds, service tiers and error codes.
 */
using System;

namespace SolneRix.License
{
	[Flags]
	internal enum FeatureBit : byte
	{
		None = 0,
		Shentong = 1,
		Postal = 2,
		Yunda = 4,
		JT = 8,
		ZTO = 0x10,
		YTO = 0x20,
		SF = 0x40,
		JD = 0x80,
		AllMain = 7
	}

	internal enum LicenseKind : byte
	{
		Standard,
		Trial
	}

	internal enum ServiceTier : byte
	{
		Entry,
		Mainstream,
		Growth,
		Enterprise
	}

	internal enum LicenseError
	{
		None,
		InvalidFormat,
		SignatureFail,
		MachineMismatch,
		Expired,
		ClockRollback,
		TrialExhausted
	}
}
