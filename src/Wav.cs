/*
 * Decodes an embedded 16-bit PCM wav into an AudioClip: it reads channels and rate from fixed
 * header offsets, walks the RIFF chunks to find the sample data, and scales each sample to the -1
 * to 1 range.
 */
using System;
using System.Text;
using UnityEngine;

namespace Matriochka;

//minimal RIFF reader: 16-bit PCM only
internal static class Wav
{
    public static AudioClip Load(string resource, string clipName)
    {
        var b = Resource.Embedded(resource);
        var channels = BitConverter.ToInt16(b, 22);
        var rate = BitConverter.ToInt32(b, 24);
        if (BitConverter.ToInt16(b, 34) != 16) throw new Exception("only 16-bit PCM");

        var p = 12;
        int data = -1, dataLen = 0;
        while (p + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, p, 4);
            var size = BitConverter.ToInt32(b, p + 4);
            if (id == "data")
            {
                data = p + 8;
                dataLen = size;
                break;
            }
            // Chunks are padded to even length: a 7-byte chunk moves p by 8 + 7 + 1 = 16.
            p += 8 + size + (size & 1);
        }
        if (data < 0) throw new Exception("no data chunk");

        var samples = dataLen / 2;
        var f = new float[samples];
        for (var i = 0; i < samples; i++)
            f[i] = BitConverter.ToInt16(b, data + i * 2) / 32768f;

        var clip = AudioClip.Create(clipName, samples / channels, channels, rate, false);
        clip.SetData(f, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }
}
