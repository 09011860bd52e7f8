/*
 * Reads a raw sample file named on the command line and calibrates it with the automatic fit type.
 * It then prints the master pass's solution, score, error and coefficients, followed by the pitch
 * and roll bands. If a second path is given, it saves the calibration there as a .ccal file. Exit
 * code 0 means success, 1 a read or write failure, and 2 a missing argument.
 */
using System;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;

namespace G4CompassMath.Example
{
    /// <summary>
    /// The library's example: calibrates a compass from a raw text file (six numbers a line:
    /// magnetometer x y z, accelerometer x y z) and, given a second path, writes the .ccal file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an input path, exit code 2 marks a usage error, kept apart from the file
            // failures that return 1.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- RAW.txt [OUT.ccal]");
                return 2;
            }
            CompassCalibration calibration = new CompassCalibration();
            // A file that loads but holds no samples also fails, since there is nothing to
            // calibrate.
            if (!calibration.LoadRawMagAccDataFromFile(args[0]) || calibration.RawData.Count == 0)
            {
                Console.Error.WriteLine("Cannot read raw samples from " + args[0]);
                return 1;
            }
            // The master pass and tilt bands read below are only filled after this call.
            calibration.ComputeAll(CalType.kCompassCal_Auto, 0.0, false);

            CalPass master = calibration.GetMasterPass();
            CalCoefficients c = master.Coefs;
            Console.WriteLine("Solution: " + master.Name);
            Console.WriteLine("Score: " + master.Statistics.ScoreString);
            Console.WriteLine("Calibration error: " + master.Statistics.CalErrorInDegrees.ToString("F2") + " deg");
            Console.WriteLine("Hard iron offsets: " + c.HardIronOffsets.X.ToString("F2") + " " + c.HardIronOffsets.Y.ToString("F2") + " " + c.HardIronOffsets.Z.ToString("F2"));
            Console.WriteLine("Soft iron scales: " + c.SoftIronScales.X.ToString("F4") + " " + c.SoftIronScales.Y.ToString("F4") + " " + c.SoftIronScales.Z.ToString("F4"));
            // The tilt bands belong to the calibration as a whole, not to the master pass.
            Console.WriteLine("Pitch band: " + calibration.TiltScore.PitchBandMinInDegrees.ToString("F1") + " to " + calibration.TiltScore.PitchBandMaxInDegrees.ToString("F1") + " deg");
            Console.WriteLine("Roll band: " + calibration.TiltScore.RollBandMinInDegrees.ToString("F1") + " to " + calibration.TiltScore.RollBandMaxInDegrees.ToString("F1") + " deg");
            // The output path is optional; without it nothing is written and the exit code stays
            // 0.
            if (args.Length > 1)
            {
                if (!calibration.SaveToCcalFile(args[1]))
                {
                    Console.Error.WriteLine("Cannot write " + args[1] + " (it may exist already)");
                    return 1;
                }
                Console.WriteLine("Wrote " + args[1]);
            }
            return 0;
        }
    }
}
