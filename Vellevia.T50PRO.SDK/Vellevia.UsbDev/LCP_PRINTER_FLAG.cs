/*
 * Decodes an 8-byte status reply, reading every value low byte first. It fills two 16-bit
 * registers split into single bits, a page counter and a send-data word. Refresh must run before
 * the fields hold a reading, and CopySendData returns the last decoded SendData. Reverse is a
 * standalone helper that mirrors the bits of a byte.
 */
using System;

namespace Vellevia.UsbDev
{
	public class LCP_PRINTER_FLAG
	{
		public MSTA_REG_BITS_LCP MSTA_REG;
		public FSTA_REG_BITS_LCP FSTA_REG;
		public ushort pPageCnt;
		public ushort SendData;

		/// <summary>
		/// Byte pairs 0-1, 2-3, 4-5 and 6-7 fill MSTA_REG, FSTA_REG, pPageCnt and SendData in that
		/// order. For example, b[0]=0x05 and b[1]=0x80 give 0x8005, so MSTA_REG bits 0, 2 and 15
		/// become 1 and the rest become 0.
		/// </summary>
		public void Refresh(byte[] b)
		{
			// A null or short array throws inside the try and the exception is swallowed, so
			// fields decoded before the failing index keep their new values and later ones keep
			// their earlier values.
			try
			{
				ushort mStaValue = b[1];
				mStaValue <<= 8;
				mStaValue += b[0];
				MSTA_REG.bit0 = (mStaValue & 1) > 0 ? 1 : 0;
				MSTA_REG.bit1 = (mStaValue & 2) > 0 ? 1 : 0;
				MSTA_REG.bit2 = (mStaValue & 4) > 0 ? 1 : 0;
				MSTA_REG.bit3 = (mStaValue & 8) > 0 ? 1 : 0;
				MSTA_REG.bit4 = (mStaValue & 0x10) > 0 ? 1 : 0;
				MSTA_REG.bit5 = (mStaValue & 0x20) > 0 ? 1 : 0;
				MSTA_REG.bit6 = (mStaValue & 0x40) > 0 ? 1 : 0;
				MSTA_REG.bit7 = (mStaValue & 0x80) > 0 ? 1 : 0;
				MSTA_REG.bit8 = (mStaValue & 0x100) > 0 ? 1 : 0;
				MSTA_REG.bit9 = (mStaValue & 0x200) > 0 ? 1 : 0;
				MSTA_REG.bit10 = (mStaValue & 0x400) > 0 ? 1 : 0;
				MSTA_REG.bit11 = (mStaValue & 0x800) > 0 ? 1 : 0;
				MSTA_REG.bit12 = (mStaValue & 0x1000) > 0 ? 1 : 0;
				MSTA_REG.bit13 = (mStaValue & 0x2000) > 0 ? 1 : 0;
				MSTA_REG.bit14 = (mStaValue & 0x4000) > 0 ? 1 : 0;
				MSTA_REG.bit15 = (mStaValue & 0x8000) > 0 ? 1 : 0;
				ushort fStaValue = b[3];
				fStaValue <<= 8;
				fStaValue += b[2];
				FSTA_REG.bit0 = (fStaValue & 1) > 0 ? 1 : 0;
				FSTA_REG.bit1 = (fStaValue & 2) > 0 ? 1 : 0;
				FSTA_REG.bit2 = (fStaValue & 4) > 0 ? 1 : 0;
				FSTA_REG.bit3 = (fStaValue & 8) > 0 ? 1 : 0;
				FSTA_REG.bit4 = (fStaValue & 0x10) > 0 ? 1 : 0;
				FSTA_REG.bit5 = (fStaValue & 0x20) > 0 ? 1 : 0;
				FSTA_REG.bit6 = (fStaValue & 0x40) > 0 ? 1 : 0;
				FSTA_REG.bit7 = (fStaValue & 0x80) > 0 ? 1 : 0;
				FSTA_REG.bit8 = (fStaValue & 0x100) > 0 ? 1 : 0;
				FSTA_REG.bit9 = (fStaValue & 0x200) > 0 ? 1 : 0;
				FSTA_REG.bit10 = (fStaValue & 0x400) > 0 ? 1 : 0;
				FSTA_REG.bit11 = (fStaValue & 0x800) > 0 ? 1 : 0;
				FSTA_REG.bit12 = (fStaValue & 0x1000) > 0 ? 1 : 0;
				FSTA_REG.bit13 = (fStaValue & 0x2000) > 0 ? 1 : 0;
				FSTA_REG.bit14 = (fStaValue & 0x4000) > 0 ? 1 : 0;
				FSTA_REG.bit15 = (fStaValue & 0x8000) > 0 ? 1 : 0;
				pPageCnt = b[5];
				pPageCnt <<= 8;
				pPageCnt += b[4];
				SendData = b[7];
				SendData <<= 8;
				SendData += b[6];
			}
			catch (Exception)
			{
			}
		}

		public ushort CopySendData()
		{
			return SendData;
		}

		/// <summary>
		/// Moves bit i to bit 7 - i, so 0x01 becomes 0x80 and 0xB0 becomes 0x0D. Each bit lands in
		/// its own position, so the additions never carry.
		/// </summary>
		public static byte Reverse(byte b)
		{
			byte result = 0;
			for (int i = 0; i < 8; i++)
			{
				// Subtraction binds tighter than shift, so the shift amount is 7 - i.
				result = (byte)(result + (((b & (1 << i)) >> i) << 7 - i));
			}
			return result;
		}
	}
}
