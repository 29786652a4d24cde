/*
 * Command-line converter that turns a *.bin recording, plus an optional *.txt description stored
 * beside it, into a COMTRADE .cfg/.dat pair written to the current working directory. Main parses
 * the flags, then runs three Proc steps in a fixed order: derive the file names, check the inputs,
 * then convert, stopping at the first failure. All state is static and shared: Proc keeps the
 * derived paths, and the Shrd members carry the open streams, the parsed data, the checked flag
 * and the error text and code that Main reports. The exit code is 0 on success, otherwise
 * Shrd.ErrCode, or 255 when no code was set.
 */
using System;
using System.IO;
using System.Text;
using BinToComtrade;

namespace BinToComtradeConsole
{
    internal class ConsoleMain
    {
        /// <summary>
        /// Cleared by any failing step; Main's exit code depends on it.
        /// </summary>
        private static Boolean ResultOk = true;
        /// <summary>
        /// Static flags filled during argument parsing; Info means the help text is printed, and
        /// File means FileStr holds the path taken from the -i: argument.
        /// </summary>
        private struct Arg
        {
            public static Boolean Info = false;
            public static Boolean Verb = false;
            public static Boolean File = false;
            public static String FileStr = "";
        }

        private static Int32 Main(String[] args)
        {
            // Code page 1251 (the .txt description and the .cfg) needs the code-page provider on .NET.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            /////////////////////////////////////////////////////
            // Get arguments

            if (args.Length > 0)
                foreach (String s in args)
                {
                    // Only exact "-v"/"-V" match; flag matching is case-insensitive only for these
                    // two spellings.
                    if (s == "-v" || s == "-V")
                    {
                        if (!(Arg.Verb))
                            { Arg.Verb = true; }
                    }
                    else if (s.StartsWith("-i:") || s.StartsWith("-I:"))
                    {
                        // Only the first -i: argument is used; later ones, and any after an
                        // unknown argument, are ignored.
                        if (!(Arg.File || Arg.Info))
                        {
                            Arg.File = true;
                            Arg.FileStr = s.Remove(0, 3);
                        }
                    }
                    else
                    {
                        // An unknown argument clears Verb and File and forces help, but a later -v
                        // can still set Verb again.
                        Console.WriteLine("Wrong Argument: " + s);
                        Arg.Verb = Arg.File = false;
                        Arg.Info = true;
                        ResultOk = false;
                        Shrd.ErrCode = 13;
                    }
                }
            else
            {
                // No arguments at all: show the help text and exit with code 13.
                Arg.Info = true;
                ResultOk = false;
                Shrd.ErrCode = 13;
            }
            
            // Must be set before create_comtrade_names, which builds the .cfg and .dat paths from
            // it, so output goes to the working directory rather than beside the input.
            Proc.ProgramPath = Directory.GetCurrentDirectory();

            /////////////////////////////////////////////////////
            // Show Version

            if (Arg.Info || Arg.Verb)
            {
                Console.WriteLine("\nProgram Ver " + Shrd.ProcVer.ToString() + "." + Shrd.ProcRel.ToString());
            }

            /////////////////////////////////////////////////////
            // Show Info

            if (Arg.Info)
            {
                Console.WriteLine("\nProgram Designed to convert Oscilloscopic *.bin file to COMTRADE format.");
                Console.WriteLine("Options: ");
                Console.WriteLine(" -V                - To show debug info.");
                Console.WriteLine(" -I:\"FileName.bin\" - Convert input BIN file.");
                Console.WriteLine("Example: BinTiComtradeConsole  -v -i:\"myfile.bin\"");
            }

            /////////////////////////////////////////////////////
            // Convert file

            if (Arg.File)
            {
                // Each step runs only if the previous one returned true; on failure the step has
                // already put its message in Shrd.ErrStr.
                if (!Proc.create_comtrade_names(Arg.FileStr))
                {
                    Console.WriteLine("...ERROR: " + Shrd.ErrStr);
                    ResultOk = false;
                }
                else
                    /////////////////////////////////////////////////
                    // Check file and Store data
                    if (!Proc.check_file(Arg.FileStr,Proc.TxtName, Arg.Verb))
                    {
                        Console.WriteLine("...ERROR: " + Shrd.ErrStr);
                        ResultOk = false;
                    }
                    else
                        /////////////////////////////////////////////
                        // Convert file
                        if (!Proc.convert_file(Arg.FileStr, Arg.Verb))
                        {
                            Console.WriteLine("...ERROR: " + Shrd.ErrStr);
                            ResultOk = false;
                            // A failed conversion may leave partly written output, so both target
                            // files are removed; convert_file closes its writers first so the
                            // delete can proceed.
                            if (File.Exists(Proc.CfgPathName))
                                File.Delete(Proc.CfgPathName);
                            if (File.Exists(Proc.DatPathName))
                                File.Delete(Proc.DatPathName);
                        }
            }

            ////////////////////////////////////////////////////////////////
            //   Get Result
            if (!ResultOk && Shrd.ErrCode == 0)
                Shrd.ErrCode = 255;

            // Example: an unknown argument returns 13; a failure that set no code (the
            // unchecked-file path in convert_file) returns 255.
            return (ResultOk)? 0 : Shrd.ErrCode;
        }
    }

    internal class Proc
    {
        public static String OpenBinPath = "";
        public static String BinName = "";
        public static String TxtName = "";
        public static String DatPathName = "";
        public static String CfgPathName = "";
        public static String ProgramPath = "";
        ///////////////////////////// Delegate
        public static Shrd.DlPrint print_m = new Shrd.DlPrint(print_method);

        //////////////////////////////////////////////////////////
        ///////////////////////////// Methods ////////////////////

        public static Boolean print_method(String str)
        {
            // Always reports success to the caller.
            Console.WriteLine(str);
            return (true);
        }

        //////////////////////////////////////////////////////////////////////////////////

        public static Boolean create_comtrade_names(String name)
        {
            // The check is case-sensitive: "a.BIN" is rejected with error code 1.
            if (name.EndsWith(".bin") == false)
            {
                Shrd.ErrStr = name+"\n   File Extention Error! Must be ended with '.bin'!";
                Shrd.ErrCode = 1;
                return (false);
            }

            BinName = name;
            // The description keeps the input's directory, so it is looked for next to the .bin
            // file.
            TxtName = BinName.Replace(".bin", ".txt");
            
            // Strips any directory prefix up to the last directory separator; a bare name has none,
            // so LastIndexOf gives -1 and nothing is removed. Example: "rec/a.bin" becomes
            // "a.bin".
            BinName = BinName.Remove(0, BinName.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            // Example: with input "rec/a.bin" and ProgramPath "/work", this gives "/work/a.cfg",
            // and the next lines give "/work/a.dat".
            CfgPathName = BinName.Replace(".bin", ".cfg");
            CfgPathName = ProgramPath + Path.DirectorySeparatorChar +CfgPathName;

            DatPathName = BinName.Replace(".bin", ".dat");
            DatPathName = ProgramPath + Path.DirectorySeparatorChar + DatPathName;

            return (true);
        }

        //////////////////////////////////////////////////////////////////////////////////

        public static Boolean check_file(String fnamebin, String fnametxt, Boolean verb)
        {
            // Reset first so convert_file refuses to run unless this check marks the file as good
            // again.
            Shrd.Bin.FileOk = Shrd.TxtErr = false;

            if (verb)
                Console.WriteLine("\n...Checking " + fnametxt + "...");
            try
            {
                // The description is read as code page 1251; any failure here is only a warning,
                // recorded in Shrd.TxtErr, and the .bin check still runs.
                Shrd.CmTrade.FsTxt = new StreamReader(fnametxt, Encoding.GetEncoding(1251));
                Shrd.process_txt(Shrd.CmTrade.FsTxt, true, print_m);
                if (Shrd.CmTrade.FsTxt != null)
                    Shrd.CmTrade.FsTxt.Close();
                // Printed whether or not verbose output was asked for.
                Console.WriteLine("\n...Done.");
            }
            catch (Exception e)
            {
                e.GetBaseException();

                Shrd.TxtErr = true;
                if (Shrd.CmTrade.FsTxt != null)
                    Shrd.CmTrade.FsTxt.Close();
                Console.WriteLine("\n...WARNING: File Read Error! Default Values are going to be applied!");
            }
            
            ////////////////////////////////////////////////////
            if (verb)
                Console.WriteLine("\n...Checking " + fnamebin + "...");
            try
            {
                // Header parsing must come before data parsing, as both read the same stream in
                // sequence.
                Shrd.Bin.Fs = File.OpenRead(fnamebin);

                ///////////////////////////////////////////////
                if (!Shrd.process_header(Shrd.Bin.Dt, Shrd.Bin.Fs, verb,print_m))
                {
                    if (Shrd.Bin.Fs != null)
                        Shrd.Bin.Fs.Close();
                    return (false);
                }

                ///////////////////////////////////////////////
                if (!Shrd.process_data(Shrd.Bin.Dt, Shrd.Bin.Fs, false, verb,print_m))
                {
                    if (Shrd.Bin.Fs != null)
                        Shrd.Bin.Fs.Close();
                    return (false);
                }

                Shrd.Bin.Fs.Close();

                if (verb)
                    Console.WriteLine("...Done.");
            }
            catch (Exception e)
            {
                e.GetBaseException();
                // Any exception while reading the .bin gives error code 2, the same code
                // convert_file uses.
                Shrd.ErrStr = "File Read Error!";
                if (Shrd.Bin.Fs != null)
                    Shrd.Bin.Fs.Close();
                Shrd.ErrCode = 2;
                return (false);
            }

            return (true);
        }

        //////////////////////////////////////////////////////////////////////////////////
        
        public static Boolean convert_file(String filename, Boolean verb)
        {
            // Set through the check step; calling this without a successful check_file fails with
            // no error code, which Main turns into 255.
            if (Shrd.Bin.FileOk == false)
            {
                Shrd.ErrStr = "File was not checked or errors detected!";
                return (false);
            }

            ////////////////////////////////////////////////////
            if (verb)
                Console.WriteLine("\n...Converting " + filename + "...");
            try
            {
                // The .cfg is overwritten in code page 1251, and File.Create truncates any
                // existing .dat, so earlier output with the same name is replaced.
                Shrd.CmTrade.FsCfg = new StreamWriter(CfgPathName, false, Encoding.GetEncoding(1251));
                Shrd.CmTrade.FsDat = File.Create(DatPathName);
                // The .bin is reopened from its start because check_file closed its stream; the
                // header is parsed again with verbose output off.
                Shrd.Bin.Fs = File.OpenRead(filename);

                ///////////////////////////////////////////////
                if (!Shrd.process_header(Shrd.Bin.Dt, Shrd.Bin.Fs, false, print_m))
                {
                    // On these failure paths the .cfg and .dat writers are closed too, so Main
                    // can delete those files.
                    if (Shrd.Bin.Fs != null)
                        Shrd.Bin.Fs.Close();
                    Shrd.CmTrade.FsCfg.Close();
                    Shrd.CmTrade.FsDat.Close();
                    return (false);
                }

                ///////////////////////////////////////////////
                if (!Shrd.process_data(Shrd.Bin.Dt, Shrd.Bin.Fs, true, false, print_m))
                {
                    if (Shrd.Bin.Fs != null)
                        Shrd.Bin.Fs.Close();
                    Shrd.CmTrade.FsCfg.Close();
                    Shrd.CmTrade.FsDat.Close();
                    return (false);
                }

                Shrd.Bin.Fs.Close();
                Shrd.CmTrade.FsCfg.Close();
                Shrd.CmTrade.FsDat.Close();

                if (verb)
                    Console.WriteLine("...Done.");
            }
            catch (Exception e)
            {
                e.GetBaseException();

                // Both read and write failures end up here with error code 2, after every stream
                // that was opened is closed.
                Shrd.ErrStr = "File Read\\Write Error!";

                if (Shrd.Bin.Fs != null)
                    Shrd.Bin.Fs.Close();
                if (Shrd.CmTrade.FsCfg != null)
                    Shrd.CmTrade.FsCfg.Close();
                if (Shrd.CmTrade.FsDat != null)
                    Shrd.CmTrade.FsDat.Close();

                Shrd.ErrCode = 2;
                return (false);
            }

            return (true);
        }

    }
}
