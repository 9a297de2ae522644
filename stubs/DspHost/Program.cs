// Stand-in for the Windows helper program that hosts Winamp DSP plug-ins (dsp_*.dll) for TalkCaster's
// DspChain. Windows DLLs cannot load here, so it loads nothing: every plug-in it is given counts as
// loaded, under its file name, and each one applies a fixed gain of 0.5 (-6 dB), so two plug-ins play
// the sound at a quarter. It speaks DspChain's protocol (stated at the top of src/DspChain.cs) on its
// standard input and output, writes what it was asked to configure to standard error, and ends when
// its standard input closes.
using System;
using System.IO;

var from = new BinaryReader(Console.OpenStandardInput());
var to = new BinaryWriter(Console.OpenStandardOutput());
int count = from.ReadInt32();
for (int i = 0; i < count; i++)
{
    to.Write(true);
    to.Write(Path.GetFileNameWithoutExtension(from.ReadString()));
}
to.Flush();
float gain = (float)Math.Pow(0.5, count);
float[] sound = new float[0];
for (int command; (command = from.BaseStream.ReadByte()) >= 0;)
{
    if (command == 2)
    {
        Console.Error.WriteLine("Configure " + from.ReadString() + ": the stand-in loads no plug-in, so it has no settings to open.");
        continue;
    }
    int n = from.ReadInt32();
    byte[] bytes = from.ReadBytes(n * 4);
    if (sound.Length < n) sound = new float[n];
    Buffer.BlockCopy(bytes, 0, sound, 0, bytes.Length);
    for (int i = 0; i < n; i++) sound[i] *= gain;
    Buffer.BlockCopy(sound, 0, bytes, 0, bytes.Length);
    to.Write(n);
    to.Write(bytes);
    to.Flush();
}
