using System;
using SolneRix.Crypto;

namespace SolneRix.License
{
    internal static class LicenseCode
    {
        /// <summary>v1 总长度：15 (payload) + 8 (sig) = 23。</summary>
        public const int TotalLenV1 = 23;
        /// <summary>v2 总长度：18 (payload) + 8 (sig) = 26。</summary>
        public const int TotalLenV2 = 26;

        /// <summary>
        /// Always writes the v2 layout. HmacSha256Sig.Sign must return 8 bytes so that payload and
        /// signature fill the 26-byte buffer exactly.
        /// </summary>
        public static string Encode(LicensePayload payload, byte[] secret)
        {
            byte[] data = payload.SerializeV2();
            byte[] sig = HmacSha256Sig.Sign(data, secret);
            byte[] raw = new byte[TotalLenV2];
            Buffer.BlockCopy(data, 0, raw, 0, data.Length);
            Buffer.BlockCopy(sig, 0, raw, data.Length, sig.Length);
            string encoded = Base32.Encode(raw);
            return Base32.Group(encoded, 4);
        }

        public static ValidationResult Decode(string input, byte[] secret, byte[] currentMachine, DateTime now)
        {
            ValidationResult result = new ValidationResult();
            byte[] raw;
            // Only the two known total lengths are accepted, and the length alone selects v1 or v2
            // parsing.
            if (!Base32.TryDecode(input, out raw) || raw.Length != TotalLenV1 && raw.Length != TotalLenV2)
            {
                result.Error = LicenseError.InvalidFormat;
                result.ErrorMsg = "激活码格式不正确（长度或字符错误）";
                return result;
            }
            // v1/v2 自适应：payload 长度决定解析方式
            int payloadLen = raw.Length == TotalLenV2 ? LicensePayload.PayloadLenV2 : LicensePayload.PayloadLenV1;
            byte[] payload = new byte[payloadLen];
            byte[] signature = new byte[8];
            Buffer.BlockCopy(raw, 0, payload, 0, payload.Length);
            Buffer.BlockCopy(raw, payload.Length, signature, 0, signature.Length);
            // The signature covers only the payload bytes and is checked before any field is
            // parsed.
            byte[] expected = HmacSha256Sig.Sign(payload, secret);
            if (!HmacSha256Sig.ConstantTimeEquals(signature, expected))
            {
                result.Error = LicenseError.SignatureFail;
                result.ErrorMsg = "激活码无效（签名校验失败）";
                return result;
            }
            LicensePayload decoded;
            try
            {
                decoded = payloadLen == LicensePayload.PayloadLenV2 ? LicensePayload.DeserializeV2(payload) : LicensePayload.DeserializeV1(payload);
            }
            catch
            {
                result.Error = LicenseError.InvalidFormat;
                result.ErrorMsg = "激活码格式不正确";
                return result;
            }
            // These fields are filled before the machine and expiry checks, so failed results
            // still report them.
            result.ExpiryDate = decoded.ExpiryDateTime;
            result.FeatureBits = decoded.FeatureBits;
            result.IsTrial = decoded.Kind == LicenseKind.Trial;
            result.MaxRuns = decoded.MaxRuns;
            // E.g. 500 hundreds gives 50000 orders; the ushort caps this at 6553500.
            result.MaxOrders = decoded.MaxOrdersHundreds * 100;
            result.LicenseSigPrefix = signature;
            // The machine check is skipped when currentMachine is null or not 8 bytes long.
            if (currentMachine != null && currentMachine.Length == 8 && !HmacSha256Sig.ConstantTimeEquals(decoded.MachineId, currentMachine))
            {
                result.Error = LicenseError.MachineMismatch;
                result.ErrorMsg = "激活码与本机不匹配（机器环境可能已改变）";
                return result;
            }
            if (now > result.ExpiryDate)
            {
                result.Error = LicenseError.Expired;
                result.ErrorMsg = "激活码已于 " + result.ExpiryDate.ToString("yyyy-MM-dd") + " 过期，请联系供应商续期";
                return result;
            }
            result.Valid = true;
            // Rounded up, so 1.2 days left counts as 2, and any time left on the last day counts
            // as 1.
            result.RemainingDays = (int)Math.Ceiling((result.ExpiryDate - now).TotalDays);
            return result;
        }
    }
}
