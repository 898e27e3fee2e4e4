// Stand-in for the LZMA SDK's SevenZip.CoderPropID and SevenZip.Compression.LZMA.Encoder,
// which no package registry here serves. Only the members the SP and TP parts call; the
// encoding itself is done by SharpCompress's LzmaStream, so the output of
// WriteCoderProperties + size + Code is a standard .lzma stream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public enum CoderPropID
    {
        DictionarySize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        Algorithm,
        NumFastBytes,
        MatchFinder,
        EndMarker
    }
}

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        // LzmaStream fixes lc=3, lp=0, pb=2 and bt4, the values the callers pass.
        LzmaEncoderProperties _properties = LzmaEncoderProperties.Default;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            int dictionary = 1 << 20, numFastBytes = 32;
            bool eos = false;
            for (int i = 0; i < propIDs.Length; i++)
            {
                switch (propIDs[i])
                {
                    case CoderPropID.DictionarySize: dictionary = Convert.ToInt32(properties[i]); break;
                    case CoderPropID.NumFastBytes: numFastBytes = Convert.ToInt32(properties[i]); break;
                    case CoderPropID.EndMarker: eos = Convert.ToBoolean(properties[i]); break;
                }
            }
            _properties = new LzmaEncoderProperties(eos, dictionary, numFastBytes);
        }

        /// <summary>Writes the 5 property bytes (lc/lp/pb, dictionary size).</summary>
        public void WriteCoderProperties(Stream outStream)
        {
            byte[] props = new LzmaStream(_properties, false, Stream.Null).Properties;
            outStream.Write(props, 0, props.Length);
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
        {
            var lzma = new LzmaStream(_properties, false, outStream);
            inStream.CopyTo(lzma);
            lzma.Close();
        }
    }
}
