using System;

namespace Vellevia.UsbDev
{
	public class LCP_PRINTER_FLAG
	{
		public MSTA_REG_BITS_LCP MSTA_REG;
		public FSTA_REG_BITS_LCP FSTA_REG;
		public ushort pPageCnt;
		public ushort SendData;

		public void Refresh(byte[] b)
		{
			try
			{
				ushort mStaValue = (ushort)b[1];
				mStaValue <<= 8;
				mStaValue += (ushort)b[0];
				MSTA_REG.bit0 = ((((int)mStaValue & 1) > 0) ? 1 : 0);
				MSTA_REG.bit1 = ((((int)mStaValue & 2) > 0) ? 1 : 0);
				MSTA_REG.bit2 = ((((int)mStaValue & 4) > 0) ? 1 : 0);
				MSTA_REG.bit3 = ((((int)mStaValue & 8) > 0) ? 1 : 0);
				MSTA_REG.bit4 = ((((int)mStaValue & 0x10) > 0) ? 1 : 0);
				MSTA_REG.bit5 = ((((int)mStaValue & 0x20) > 0) ? 1 : 0);
				MSTA_REG.bit6 = ((((int)mStaValue & 0x40) > 0) ? 1 : 0);
				MSTA_REG.bit7 = ((((int)mStaValue & 0x80) > 0) ? 1 : 0);
				MSTA_REG.bit8 = ((((int)mStaValue & 0x100) > 0) ? 1 : 0);
				MSTA_REG.bit9 = ((((int)mStaValue & 0x200) > 0) ? 1 : 0);
				MSTA_REG.bit10 = ((((int)mStaValue & 0x400) > 0) ? 1 : 0);
				MSTA_REG.bit11 = ((((int)mStaValue & 0x800) > 0) ? 1 : 0);
				MSTA_REG.bit12 = ((((int)mStaValue & 0x1000) > 0) ? 1 : 0);
				MSTA_REG.bit13 = ((((int)mStaValue & 0x2000) > 0) ? 1 : 0);
				MSTA_REG.bit14 = ((((int)mStaValue & 0x4000) > 0) ? 1 : 0);
				MSTA_REG.bit15 = ((((int)mStaValue & 0x8000) > 0) ? 1 : 0);
				ushort fStaValue = (ushort)b[3];
				fStaValue <<= 8;
				fStaValue += (ushort)b[2];
				FSTA_REG.bit0 = ((((int)fStaValue & 1) > 0) ? 1 : 0);
				FSTA_REG.bit1 = ((((int)fStaValue & 2) > 0) ? 1 : 0);
				FSTA_REG.bit2 = ((((int)fStaValue & 4) > 0) ? 1 : 0);
				FSTA_REG.bit3 = ((((int)fStaValue & 8) > 0) ? 1 : 0);
				FSTA_REG.bit4 = ((((int)fStaValue & 0x10) > 0) ? 1 : 0);
				FSTA_REG.bit5 = ((((int)fStaValue & 0x20) > 0) ? 1 : 0);
				FSTA_REG.bit6 = ((((int)fStaValue & 0x40) > 0) ? 1 : 0);
				FSTA_REG.bit7 = ((((int)fStaValue & 0x80) > 0) ? 1 : 0);
				FSTA_REG.bit8 = ((((int)fStaValue & 0x100) > 0) ? 1 : 0);
				FSTA_REG.bit9 = ((((int)fStaValue & 0x200) > 0) ? 1 : 0);
				FSTA_REG.bit10 = ((((int)fStaValue & 0x400) > 0) ? 1 : 0);
				FSTA_REG.bit11 = ((((int)fStaValue & 0x800) > 0) ? 1 : 0);
				FSTA_REG.bit12 = ((((int)fStaValue & 0x1000) > 0) ? 1 : 0);
				FSTA_REG.bit13 = ((((int)fStaValue & 0x2000) > 0) ? 1 : 0);
				FSTA_REG.bit14 = ((((int)fStaValue & 0x4000) > 0) ? 1 : 0);
				FSTA_REG.bit15 = ((((int)fStaValue & 0x8000) > 0) ? 1 : 0);
				pPageCnt = (ushort)b[5];
				pPageCnt <<= 8;
				pPageCnt += (ushort)b[4];
				SendData = (ushort)b[7];
				SendData <<= 8;
				SendData += (ushort)b[6];
			}
			catch (Exception)
			{
			}
		}

		public ushort CopySendData()
		{
			return (new PRINTER_FLAG
			{
				SendData = SendData
			}).SendData;
		}

		public static byte Reverse(byte b)
		{
			byte result = 0;
			for (int i = 0; i < 8; i++)
			{
				result = (byte)(result + ((byte)((uint)((int)b & (1 << i)) >> i) << 7 - i));
			}
			return result;
		}
	}
}
