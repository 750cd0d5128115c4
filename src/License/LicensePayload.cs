using System;

namespace SolneRix.License
{
    internal sealed class LicensePayload
    {
        public byte[] MachineId { get; set; }
        public int ExpiryDate { get; set; }
        public byte FeatureBits { get; set; }
        public ushort Nonce { get; set; }
        public LicenseKind Kind { get; set; }
        public byte MaxRuns { get; set; }
        public ushort MaxOrdersHundreds { get; set; }

        /// <summary>
        /// Byte layout: 0-7 machine id, 8-11 expiry little-endian, 12 feature bits, 13 kind, 14 max
        /// runs, 15-16 orders in hundreds, 17 low byte of Nonce.
        /// </summary>
        public byte[] SerializeV2()
        {
            if (this.MachineId == null || this.MachineId.Length != 8) throw new InvalidOperationException("MachineId must be 8 bytes");
            var result = new byte[PayloadLenV2];
            Buffer.BlockCopy(this.MachineId, 0, result, 0, 8);
            result[8] = (byte)(this.ExpiryDate & 255);
            result[9] = (byte)(this.ExpiryDate >> 8 & 255);
            result[10] = (byte)(this.ExpiryDate >> 16 & 255);
            result[11] = (byte)(this.ExpiryDate >> 24 & 255);
            result[12] = this.FeatureBits;
            result[13] = (byte)Kind;
            result[14] = this.MaxRuns;
            result[PayloadLenV1] = (byte)(this.MaxOrdersHundreds & 255);
            result[16] = (byte)(this.MaxOrdersHundreds >> 8 & 255);
            // Only the low byte of Nonce is stored; DeserializeV2 reads it back as a value from 0
            // to 255.
            result[17] = (byte)(this.Nonce & 255);
            return result;
        }

        public static LicensePayload DeserializeV1(byte[] buf)
        {
            if (buf == null || buf.Length < PayloadLenV1) throw new ArgumentException("v1 payload too short");
            var p = new LicensePayload();
            p.MachineId = new byte[8];
            Buffer.BlockCopy(buf, 0, p.MachineId, 0, 8);
            // In v1, bytes 13-14 hold a two-byte Nonce. v1 carries no kind, run or order limits,
            // so those default to Standard and 0.
            p.ExpiryDate = buf[8] | buf[9] << 8 | buf[10] << 16 | buf[11] << 24;
            p.FeatureBits = buf[12];
            p.Nonce = (ushort)(buf[13] | buf[14] << 8);
            p.Kind = LicenseKind.Standard;
            p.MaxRuns = 0;
            p.MaxOrdersHundreds = 0;
            return p;
        }

        public static LicensePayload DeserializeV2(byte[] buf)
        {
            if (buf == null || buf.Length < PayloadLenV2) throw new ArgumentException("v2 payload too short");
            var p = new LicensePayload();
            p.MachineId = new byte[8];
            Buffer.BlockCopy(buf, 0, p.MachineId, 0, 8);
            p.ExpiryDate = buf[8] | buf[9] << 8 | buf[10] << 16 | buf[11] << 24;
            p.FeatureBits = buf[12];
            p.Kind = (LicenseKind)buf[13];
            p.MaxRuns = buf[14];
            p.MaxOrdersHundreds = (ushort)(buf[PayloadLenV1] | buf[16] << 8);
            p.Nonce = buf[17];
            return p;
        }

        /// <summary>
        /// ExpiryDate packs yyyyMMdd into one integer. The code counts as valid until 23:59:59
        /// local time on that day. A month or day out of range makes the DateTime constructor
        /// throw.
        /// </summary>
        public DateTime ExpiryDateTime => new DateTime(this.ExpiryDate / 10000, this.ExpiryDate / 100 % 100, this.ExpiryDate % 100, 23, 59, 59, DateTimeKind.Local);

        public const int PayloadLenV1 = 15;
        public const int PayloadLenV2 = 18;
    }
}
