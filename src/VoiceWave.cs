/*
 * Parses RIFF/WAVE bytes, accepting only mono 16-bit PCM, into float samples and a rate. Chunks
 * are walked from offset 12.
 */
using System;
using System.IO;
using System.Text;
public sealed class VoiceWave {
    public int Rate;
    public float[] Samples;
    public static VoiceWave Read(string p) { return Decode(File.ReadAllBytes(p)); }
    public static VoiceWave Decode(byte[] b) {
        if (b.Length < 44 || b.Length > 4000000 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") throw new InvalidDataException("WAV header");
        int rate = 0, off = 0, size = 0, i = 12;
        while (i + 8 <= b.Length) {
            string id = Encoding.ASCII.GetString(b, i, 4);
            int len = BitConverter.ToInt32(b, i + 4);
            // The length must fit inside the remaining bytes, so the reads below stay in range.
            if (len < 0 || len > b.Length - i - 8) throw new InvalidDataException("WAV chunk");
            if (id == "fmt ") {
                if (len < 16 || BitConverter.ToUInt16(b, i + 8) != 1 || BitConverter.ToUInt16(b, i + 10) != 1 || BitConverter.ToUInt16(b, i + 22) != 16) throw new InvalidDataException("Expected mono PCM16");
                rate = BitConverter.ToInt32(b, i + 12);
            }
            // If several data chunks appear, the last one wins.
            if (id == "data") { off = i + 8; size = len; }
            // RIFF pads odd-length chunks to an even size.
            i += 8 + len + (len & 1);
        }
        if (rate < 8000 || rate > 96000 || size < 2 || (size & 1) != 0 || off + size > b.Length) throw new InvalidDataException("WAV format/data");
        float[] s = new float[size / 2];
        // 32768 maps -32768 to -1 and 16384 to 0.5.
        for (int k = 0; k < s.Length; k++) s[k] = BitConverter.ToInt16(b, off + k * 2) / 32768f;
        return new VoiceWave { Rate = rate, Samples = s };
    }
}
