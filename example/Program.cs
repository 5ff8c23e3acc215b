using System;
using System.IO;
using DorbeMex;

namespace Example
{
    /// <summary>
    /// Usage: mono Example.exe RESOURCE CHANNEL FILE. Measures the scope at RESOURCE and writes the
    /// waveform of CHANNEL to FILE.
    /// </summary>
    class Program
    {
        static void Main(String[] args)
        {
            String resource = args[0];
            Int32 channel = Int32.Parse(args[1]);
            String fileName = args[2];

            CNiVisaApp.EnableLog(true);
            CNiVisaApp.Connect(resource);
            Console.WriteLine("RMS of channel 2: " + CNiVisaApp.GetRMS() + " V");
            Console.WriteLine("Maximum of channel " + channel + ": " + CNiVisaApp.GetVMAX(channel) + " V");
            CNiVisaApp.acquireDataAndWrite(channel, fileName);
            Console.WriteLine("Waveform of channel " + channel + ": " + File.ReadAllLines(fileName).Length + " points written to " + fileName);
            CNiVisaApp.Close();
        }
    }
}
