/*
 * Decodes printer status words into named flags. SP_PRINTER_FLAG.Refresh splits an 8-byte reply
 * into two little-endian words and passes them to SP_MSTA_REG and SP_FSTA_REG, then stores a page
 * counter and a signed send-data word. SP600_FLAG instead keeps one status word and three ribbon
 * bytes, and works out its flags as properties each time they are read. SP600_FLAG also holds
 * frame sizing constants.
 */
namespace Vellevia.UsbDev
{
	public struct SP_MSTA_REG
	{
		public bool BufFull;
		public bool LabRwErr;
		public bool LabEnd;
		public bool LabXhErr;
		public bool RibRwErr;
		public bool RibEnd;
		public bool RibXhErr;
		public bool ChkMatOk;
		public bool SysErr;
		public bool DMAErr;
		public bool ComExeSta;
		public bool QjgNeedClr;
		public bool USB_LINK;

		/// <summary>
		/// Each flag is true when its bit is non-zero, using bits 0-12 in field order; bits 13-15
		/// are ignored. For example, 0x1081 sets BufFull, ChkMatOk and USB_LINK.
		/// </summary>
		public void Refresh(ushort mStaReg)
		{
			BufFull = System.Convert.ToBoolean(mStaReg & 1);
			LabRwErr = System.Convert.ToBoolean(mStaReg & 2);
			LabEnd = System.Convert.ToBoolean(mStaReg & 4);
			LabXhErr = System.Convert.ToBoolean(mStaReg & 8);
			RibRwErr = System.Convert.ToBoolean(mStaReg & 0x10);
			RibEnd = System.Convert.ToBoolean(mStaReg & 0x20);
			RibXhErr = System.Convert.ToBoolean(mStaReg & 0x40);
			ChkMatOk = System.Convert.ToBoolean(mStaReg & 0x80);
			SysErr = System.Convert.ToBoolean(mStaReg & 0x100);
			DMAErr = System.Convert.ToBoolean(mStaReg & 0x200);
			ComExeSta = System.Convert.ToBoolean(mStaReg & 0x400);
			QjgNeedClr = System.Convert.ToBoolean(mStaReg & 0x800);
			USB_LINK = System.Convert.ToBoolean(mStaReg & 0x1000);
		}
	}

	public struct SP_FSTA_REG
	{
		public bool fB1Sta;
		public bool fB2Sta;
		public bool fB3Sta;
		public bool CoverOpen;
		public bool RibEnd;
		public bool LabEnd;
		public bool PrtSta;
		public bool sDevBusy;
		public bool QjSta;
		public bool GoBanSta;
		public bool BakLable;
		public bool HeadGz;
		public bool QjgGz;
		public bool TPHDown;

		/// <summary>
		/// Uses the same scheme over bits 0-13; bits 14 and 15 are ignored.
		/// </summary>
		public void Refresh(ushort fStaReg)
		{
			fB1Sta = System.Convert.ToBoolean(fStaReg & 1);
			fB2Sta = System.Convert.ToBoolean(fStaReg & 2);
			fB3Sta = System.Convert.ToBoolean(fStaReg & 4);
			CoverOpen = System.Convert.ToBoolean(fStaReg & 8);
			RibEnd = System.Convert.ToBoolean(fStaReg & 0x10);
			LabEnd = System.Convert.ToBoolean(fStaReg & 0x20);
			PrtSta = System.Convert.ToBoolean(fStaReg & 0x40);
			sDevBusy = System.Convert.ToBoolean(fStaReg & 0x80);
			QjSta = System.Convert.ToBoolean(fStaReg & 0x100);
			GoBanSta = System.Convert.ToBoolean(fStaReg & 0x200);
			BakLable = System.Convert.ToBoolean(fStaReg & 0x400);
			HeadGz = System.Convert.ToBoolean(fStaReg & 0x800);
			QjgGz = System.Convert.ToBoolean(fStaReg & 0x1000);
			TPHDown = System.Convert.ToBoolean(fStaReg & 0x2000);
		}
	}

	public class SP600_FLAG
	{
		public const int MAX_FRAME_CNT = 520;

		public const int FRAME_SIZE = 512;

		public const int COLUMN_COUNT_PER_FRAME = 6;

		public const int FRAME_DATA_SIZE = 504;

		public ushort StaReg;

		public byte RibSta;

		public byte RibH;

		public byte RibL;

		public byte PrtBuf;

		public ushort PagePrt;

		/// <summary>
		/// RibH, RibSta and RibL come from bytes 5, 6 and 7, not in field order. Bytes 2-4 are
		/// unread, PrtBuf and PagePrt are never set here, and a short or null array throws.
		/// </summary>
		public void Refresh(byte[] bRead)
		{
			StaReg = bRead[1];
			StaReg <<= 8;
			StaReg += bRead[0];
			RibSta = bRead[6];
			RibH = bRead[5];
			RibL = bRead[7];
		}

		/// <summary>
		/// Each single-bit property compares the masked word with the mask itself, so it is true
		/// exactly when that bit is set; StaReg 0x0201 makes IsPrinting and IsCoverOpen true.
		/// </summary>
		public bool IsPrinting => (this.StaReg & 1) == 1;

		public bool IsCleaning => (this.StaReg & 2) == 2;

		public bool IsRemovingPlate => (this.StaReg & 4) == 4;

		public bool IsSelfTesting => (this.StaReg & 8) == 8;

		/// <summary>
		/// True if any of IsPrinting, IsCleaning, IsRemovingPlate or IsSelfTesting is true.
		/// </summary>
		public bool IsBusy => (this.StaReg & 0xF) != 0;

		public bool IsTPHErr => (this.StaReg & 0x10) == 16;

		public bool IsCleanerErr => (this.StaReg & 0x20) == 32;

		public bool IsRidEnd => (this.StaReg & 0x40) == 64;

		/// <summary>
		/// These two read RibSta, not StaReg. Values from 2 up make IsRidErr true, and only 4 makes
		/// HasRib false, so RibSta 4 sets both.
		/// </summary>
		public bool IsRidErr => RibSta > 1;

		public bool HasRib => RibSta != 4;

		public bool IsLabEnd => (this.StaReg & 0x80) == 128;

		public bool IsMatErr => (this.StaReg & 0x100) == 256;

		public bool IsCoverOpen => (this.StaReg & 0x200) == 512;

		public bool IsRAM1Full => (this.StaReg & 0x400) == 1024;

		public bool IsRAM2Full => (this.StaReg & 0x800) == 2048;

		public bool IsSwitch1 => (this.StaReg & 0x1000) == 4096;

		public bool IsSwitch2 => (this.StaReg & 0x2000) == 8192;
	}

	public class SP_PRINTER_FLAG
	{
		public SP_MSTA_REG mStaReg;
		public SP_FSTA_REG fStaReg;
		public ushort pPageCnt;
		public short SendData;

		public void Refresh(byte[] bRead)
		{
			ushort reg = bRead[1];
			reg <<= 8;
			reg += bRead[0];
			// mStaReg is a struct field, so Refresh updates the stored value in place; if it were
			// a property, the call would change only a copy.
			mStaReg.Refresh(reg);
			reg = bRead[3];
			reg <<= 8;
			reg += bRead[2];
			fStaReg.Refresh(reg);
			pPageCnt = bRead[5];
			pPageCnt <<= 8;
			pPageCnt += bRead[4];
			// SendData is signed, so bytes 6-7 of 0x10, 0x80 give -32752.
			SendData = bRead[7];
			SendData <<= 8;
			SendData += bRead[6];
		}
	}
}
