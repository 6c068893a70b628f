/*
 * Runs a batch pipeline for scanned documents by launching external command-line tools over fixed
 * folders under RETRO_WORK, one pass per command-line switch. The extract pass renders each PDF to
 * 600 dpi TIFF pages. The g4compress pass writes recompressed copies of the TIFFs. The makepdf
 * pass turns each page into a PDF and joins the pages into one file per work folder. The meta pass
 * stamps metadata into recognized PDFs and copies them to ToTorrent, and the createtorrent pass
 * builds a torrent for each folder there. Passes run in the order their switches appear, and none
 * of them checks that an earlier one ran.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;

namespace _05_AddMeta
{
    class Program
    {
        /// <summary>
        /// Each tool path is read once, when the class is first used, from its environment
        /// variable. The hard-coded path is used only when the variable is unset.
        /// </summary>
        static string RETRO_WORK = Environment.GetEnvironmentVariable("RETRO_WORK") ?? "G:\\Retro-Work";
        static string PDFTK = Environment.GetEnvironmentVariable("PDFTK") ?? "C:\\Program Files (x86)\\PDFtk Server\\bin\\pdftk.exe";
        static string GS = Environment.GetEnvironmentVariable("GS") ?? "c:\\Program Files\\gs\\gs9.27\\bin\\gswin64c.exe";
        static string IVIEW = Environment.GetEnvironmentVariable("IVIEW") ?? "c:\\Program Files (x86)\\IrfanView\\i_view32.exe";
        static string CONVERT = Environment.GetEnvironmentVariable("CONVERT") ?? "C:\\Program Files\\ImageMagick-6.9.3-Q16\\convert.exe";
        static string TRANSMISSION_CREATE = Environment.GetEnvironmentVariable("TRANSMISSION_CREATE") ?? "C:\\Program Files\\Transmission\\transmission-create.exe";

        static void Main(string[] args)
        {
            if (args.Length != 0)
            {
                foreach (string arg in args)

                {
                    // The header is rebuilt for every argument, so each switch prints its own
                    // block. An unknown switch prints only the header.
                    string sOut = "Copyright (c) 2017 ScanArchive.example pdf creating help utility" + Environment.NewLine;
                    switch (arg)
                    {
                        case ("-help"):
                            sOut += "-help Help text";
                            break;
                        case ("-v"):
                            sOut += "Version 0.01" + Environment.NewLine;
                            break;
                        case ("-meta"):
                            add_meta_to_pdfs();
                            break;
                        case ("-extract"):
                            extract_pages_from_pdfs();
                            break;
                        case ("-g4compress"):
                            g4compress();
                            break;
                        case ("-makepdf"):
                            make_pdfs_in_dirs();
                            break;
                        case ("-createtorrent"):
                            create_torrent();
                            break;
                    }
                    Console.WriteLine(sOut);
                }
            }
            // A start with no switch runs the extract pass; with switches, only -extract runs it.
            if (args.Length == 0)
            {
                extract_pages_from_pdfs();
            }

            Console.WriteLine("Jobs done...");
            // Keeps the console open until a key is pressed, after all requested passes have
            // finished.
            Console.ReadKey();
        }

        /// <summary>
        /// Runs PDFTK with update_info to write the fields from RETRO_WORK\metadata.txt into a copy
        /// of filename saved as outname. The input file is left in place.
        /// </summary>
        public static void add_meta_to_file(string filename,string outname)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = PDFTK;
            start.Arguments = "\"" + filename + "\" update_info " + Path.Combine(RETRO_WORK, "metadata.txt") + " output \"" + outname + "\"";
            start.UseShellExecute = false; // Do not use OS shell
            start.CreateNoWindow = true; // We don't need new window
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Output is printed only once the tool closes its streams, and WaitForExit then
                // makes sure the process has ended before the method returns.
                string output = process.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
                string errors = process.StandardError.ReadToEnd();
                Console.WriteLine(errors);
                process.WaitForExit();
            }
        }

        public static void extract_images_from_pdf(string filename, string outdir)
        {
            // Renders every page at 600 dpi as 24-bit LZW TIFF. %04d numbers the pages, so
            // Book.pdf gives _0001.tif, _0002.tif and so on in outdir.
            string args = "-q -dNOPAUSE -r600 -sDEVICE=tiff24nc -sCompression=lzw" + " -sOutputFile=\"" + Path.Combine(outdir, "_%04d.tif") + "\" \"" + filename + "\" -c quit";
            ProcessStartInfo start = new ProcessStartInfo() { FileName = GS, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process process = new Process())
            {

                process.StartInfo = start;
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
                string errors = process.StandardError.ReadToEnd();
                Console.WriteLine(errors);
                process.WaitForExit();
            }
        }

        private static void add_meta_to_pdfs()
        {
            // Only names ending in _recognized.pdf are picked up, so earlier outputs in the same
            // folder are skipped.
            string[] files = Directory.GetFiles(Path.Combine(RETRO_WORK, "Manual", "New folder"), "*_recognized.pdf");

            // Process the list of files found in the directory.
            Parallel.ForEach(files, (file) =>
            {
                // For example, "...\New folder\Book_recognized.pdf" becomes "Book", and the result
                // is written as ToTorrent\Book.pdf. Replace acts on the whole path, so
                // "_recognized" is also removed from any folder name.
                string filename = Path.GetFileNameWithoutExtension(file.Replace("_recognized", ""));

                string outdir = Path.Combine(RETRO_WORK, "Manual", "New folder", "ToTorrent") + Path.DirectorySeparatorChar;
                add_meta_to_file(file, outdir + filename + ".pdf");
            });
        }

        private static void extract_pages_from_pdfs()
        {
            // Only the top level of PDF-Extract is searched, so the page folders created below are
            // never read back as input.
            string[] files = Directory.GetFiles(Path.Combine(RETRO_WORK, "Manual", "PDF-Extract"), "*.pdf");

            // Process the list of files found in the directory.
            Parallel.ForEach(files, (file) =>
            {
                string outdir = Path.Combine(RETRO_WORK, "Manual", "PDF-Extract") + Path.DirectorySeparatorChar;
                string filename = Path.GetFileNameWithoutExtension(file);

                // Each PDF gets its own folder named after it, because every render uses the same
                // _%04d.tif names and would otherwise overwrite another PDF's pages.
                if (!Directory.Exists(outdir + filename))
                {
                    DirectoryInfo di_out = Directory.CreateDirectory(outdir + filename);
                }

                extract_images_from_pdf(file, outdir + filename);
            });
        }

        private static void g4compress()
        {
            // Each subfolder of work is treated as one document. Folders are handled one after
            // another, while the files inside each folder run in parallel.
            string[] dirs = Directory.GetDirectories(Path.Combine(RETRO_WORK, "Manual", "New folder", "work"));

            // Process the list of directors found in the directory.
            foreach (string dir in dirs)
            {
                string gout = Path.Combine(dir, "g4out");
                // The g4out folder must exist before the parallel loop starts, because the tool
                // writes into it and this code does not create it per file.
                if (!Directory.Exists(gout))
                {
                    DirectoryInfo di_out = Directory.CreateDirectory(gout);
                }
                g4compress_files(dir);
            }
        }

        private static void g4compress_files(string dir)
        {
            string[] files = Directory.GetFiles(dir, "*.tif");

            // Process the list of files found in the directory.
            Parallel.ForEach(files, (file) =>
            {
                // The output keeps the input file name, so work\Book\_0001.tif is written to
                // work\Book\g4out\_0001.tif.
                string filename = Path.GetFileName(file);
                // /tifc=4 selects the TIFF compression IVIEW applies when it writes the converted
                // copy.
                string args = "\"" + file + "\" /tifc=4 /convert=\"" + Path.Combine(dir, "g4out", filename) + "\"";
                ProcessStartInfo start = new ProcessStartInfo() { FileName = IVIEW, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                using (Process process = new Process())
                {

                    process.StartInfo = start;
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    Console.WriteLine(output);
                    string errors = process.StandardError.ReadToEnd();
                    Console.WriteLine(errors);
                    process.WaitForExit();
                }
            });
        }

        private static void make_pdfs_in_dirs()
        {
            // Uses the same work folders as g4compress, with a pdf subfolder in each for the
            // single-page files.
            string[] dirs = Directory.GetDirectories(Path.Combine(RETRO_WORK, "Manual", "New folder", "work"));

           
            // Process the list of directores found in the directory.
            foreach (string dir in dirs)
            {
                string gout = Path.Combine(dir, "pdf");
                if (!Directory.Exists(gout))
                {
                    DirectoryInfo di_out = Directory.CreateDirectory(gout);
                }
                make_pdf(dir);
            }
        }

        private static void make_pdf(string dir)
        {
            // Reads the TIFFs directly in dir, not the g4out copies. Only the top level is
            // searched, so nothing inside pdf or g4out is included.
            string[] files = Directory.GetFiles(dir, "*.tif");

            // Process the list of files found in the directory.
            Parallel.ForEach(files, (file) =>
            {
                string filename = Path.GetFileName(file);
                // The .pdf suffix is added after the full name, so _0001.tif becomes
                // pdf\_0001.tif.pdf. The page numbers keep the files in page order by name.
                string args = "\"" +file + "\" \"" + Path.Combine(dir, "pdf", filename + ".pdf") + "\"";
                ProcessStartInfo start = new ProcessStartInfo() { FileName = CONVERT, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                using (Process process = new Process())
                {

                    process.StartInfo = start;
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    Console.WriteLine(output);
                    string errors = process.StandardError.ReadToEnd();
                    Console.WriteLine(errors);
                    process.WaitForExit();
                }
            });

            //do the pdf thing
            string outname = Path.GetFileName(dir);
            // The join runs only after Parallel.ForEach has returned, which means every page PDF
            // has been written. The *.pdf pattern is handed to PDFTK as written, because no shell
            // is used. The fixed trailing PDF is added last, and work\..\Book.pdf puts the result
            // in New folder.
            string args2 = "\"" + Path.Combine(dir, "pdf", "*.pdf") + "\" " + Path.Combine(RETRO_WORK, "brought_to_you_by_[PAGEKEEPER].pdf") + " cat output \"" + Path.Combine(dir, "..", outname + ".pdf") + "\"";
            ProcessStartInfo start2 = new ProcessStartInfo() { FileName = PDFTK, Arguments= args2, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process process = new Process())
            {
                process.StartInfo = start2;
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
                string errors = process.StandardError.ReadToEnd();
                Console.WriteLine(errors);
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Every caller passes no folder, so the ToTorrent folder is used. Each subfolder becomes
        /// one torrent.
        /// </summary>
        private static void create_torrent(string dir = null)
        {
            dir = dir ?? Path.Combine(RETRO_WORK, "Manual", "New folder", "ToTorrent");
            // The inner quotes keep the comment, which contains spaces, as a single argument.
            string comment = "\"From the archives of http://scanarchive.example\"";
            string[] files = Directory.GetDirectories(dir);
            //create the torrent, so it will note be needed to redownload all pdf's each time they change.
            Parallel.ForEach(files, (file) =>
            {
                // Because the path is a folder, GetFileName keeps its whole name, even a part after a
                // dot in the folder name.
                string filename = Path.GetFileName(file);
                // The .torrent file is written next to its folder, so ToTorrent\Book produces
                // ToTorrent\Book.torrent.
                string args = "-p -c "+comment+" -t udp://tracker.scanarchive.example:6969 -o \"" + Path.Combine(dir, filename + ".torrent") + "\" \"" + file +"\"";
                ProcessStartInfo start = new ProcessStartInfo() { FileName = TRANSMISSION_CREATE, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                using (Process process = new Process())
                {

                    process.StartInfo = start;
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    Console.WriteLine(output);
                    string errors = process.StandardError.ReadToEnd();
                    Console.WriteLine(errors);
                    process.WaitForExit();

                    // Appends a line naming the torrent to the text file beside the folder,
                    // ToTorrent\Book.txt. AppendAllText creates the file if it does not exist.
                    // This happens after the tool exits, whether or not it succeeded.
                    File.AppendAllText(file + ".txt", Environment.NewLine+"torrent: " + filename +".torrent" + Environment.NewLine);
                }
            });
        }
    }
}
