/*
 * Runs a console menu that copies the folders under one chosen directory into a new dated folder
 * under another, either once or repeatedly on a timer. The settings live in config.xml beside the
 * executable as Config/Jatorri (the folder copied from), Config/Helburu (the folder copied into)
 * and Config/Periodo. hasieraketak loads them into static string fields at start, and each setter
 * rewrites one element and updates its field in the same step. The backup paths read these fields
 * through getInputJat and getInputHelb, then validate them in checkConfigurazioa. They then create
 * the run folder with createFolderEgunekoa and copy with DirectoryCopy and auxCopy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace backup_server
{
    class Program
    {
        /// <summary>
        /// In-memory copies of the Config/Helburu, Config/Jatorri and Config/Periodo texts; an
        /// empty string means the setting has not been set.
        /// </summary>
        private static string helburuTemp = "";
        private static string jatorriTemp = "";
        private static string periodoTemp = "";
        private static string configPath = "";

        /// <summary>
        /// Multiplier applied to Periodo: 1 for minutes, 60 for hours. It is not written to
        /// config.xml, so after a restart a saved period is read as minutes until setTiming is run
        /// again.
        /// </summary>
        private static int gOrdutan = 1; // hasierako balioa da minututan

        [STAThread] //Ogeta Egoera Hari eusteko. Linkatuta dago estilo bat hemengo programak exekutatzen diren aldiko sistema eragilearentzat.
        static void Main(string[] args)
        {
            Console.WriteLine("Programa hasiko da\r\n");
            // Must run before the menu so the fields hold the saved settings; a missing or
            // malformed config.xml is replaced by an empty one here.
            hasieraketak();
            int aukeratua = 0;

            do
            {
                // End of input (null) converts to 0 and ends the loop; blank or non-numeric text
                // makes Convert.ToInt32 throw FormatException, which is not caught here.
                aukeratua = menua();
                switch (aukeratua)
                {
                    case 1:
                        // periodRun loops forever and never returns, so the menu is not shown
                        // again after this choice.
                        Program.periodRun();
                        break;
                    case 2:
                        Program.configuratu();
                        break;
                    case 3:
                        Program.configuratuAurreratu();
                        break;
                    case 4:
                        Program.programRun();
                        break;
                    // Choices 5 to 7 and any other number do nothing, and the menu is shown again.
                    case 5:
                        break;
                    case 6:
                        break;
                    case 7:
                        break;

                    default:
                        break;
                }
            }
            while (aukeratua != 0);

            

        }

        public static void configuratuAurreratu()
        {
            // 0, or any number other than 1 to 3, returns without changing anything.
            int aukeratua = Program.configuratuZehatzaKonfig();
            if (aukeratua == 0)
            {
                return ;
            }
            else if(aukeratua == 1)
            {
                Program.setInputJat();
            }
            else if(aukeratua == 2)
            {
                Program.setInputHelb();
            }
            else if(aukeratua == 3)
            {
                Program.setTiming();
            }
        }

        public static void periodRun()
        {
            // These only build DirectoryInfo objects. An empty setting prompts for a folder first,
            // but a path that does not exist passes through to checkConfigurazioa.
            System.IO.DirectoryInfo inputJat = Program.getInputJat();
            System.IO.DirectoryInfo inputHelb = Program.getInputHelb();
            
            Console.WriteLine("Check Jatorri eta helburu");
            checkConfigurazioa(ref inputJat, ref inputHelb);
            Console.WriteLine("egunekoa sortu");
            // Created once before the loop, so every pass copies into this same folder.
            System.IO.DirectoryInfo egunekoFolder = createFolderEgunekoa(inputHelb);
            while (true)
            {
                
                // DirectoryCopy skips top-level subfolders already present in the target, so after
                // the first pass only subfolders new to the source are copied.
                DirectoryCopy(inputJat.FullName, egunekoFolder.FullName);
                // Period times 60,000 ms, times 60 more when hours were chosen: Periodo 2 with
                // gOrdutan 60 gives 2*1000*60*60 = 7,200,000 ms, two hours. The product must fit
                // Int32, so the limit is 35,791 minutes or 596 hours.
                Int32 timeOut = Convert.ToInt32(periodoTemp)*1000*60*gOrdutan;
                System.Threading.Thread.Sleep(timeOut);
                
            }
        }

        private static System.IO.DirectoryInfo createFolderEgunekoa(System.IO.DirectoryInfo helburu)
        {
            DirectoryInfo[] parentDirectories = helburu.GetDirectories();
            int i = 0;
            while (parentDirectories.Length > i)
            {
                String dirName = parentDirectories[i].Name;
                // Matches a subfolder named exactly today's day of month, e.g. "14", whose
                // creation month differs from the current one. Only the month is compared, so a
                // folder made in the same month of an earlier year is kept.
                if (dirName.Equals(System.DateTime.Now.Day.ToString())&&!parentDirectories[i].CreationTime.Month.Equals(System.DateTime.Now.Month))
                {
                    Console.WriteLine("Zaharra topatu da eta ezabatu egingo da");
                    // Delete(true) removes the folder together with all of its contents.
                    parentDirectories[i].Delete(true);
                }

                i++;
            }

            // The name is the day, an underscore, then the short time with colons turned to dots:
            // the 14th at 10:30 gives "14_10.30", with the time format following the current
            // culture. A second run in the same minute gets the same name, and CreateSubdirectory
            // returns the existing folder.
            return helburu.CreateSubdirectory(System.DateTime.Now.Day.ToString() + "_" + System.DateTime.Now.ToShortTimeString().Replace(":", "."));
        }

        /// <summary>
        /// Each missing setting sends the user to the matching prompt. The DirectoryInfo arguments
        /// are rebuilt afterwards, so callers go on with the folders just chosen.
        /// </summary>
        private static void checkConfigurazioa(ref System.IO.DirectoryInfo jatorri, ref System.IO.DirectoryInfo helburu)
        {
            // Each setting is checked only once. If the dialog is cancelled, the folder may still
            // not exist and the caller carries on with it.
            if (!jatorri.Exists)
            {
                System.Console.WriteLine("\n Errorea: mesedez konfiguratu jatorri direktorioa.");
                System.Threading.Thread.Sleep(250);
                Program.setInputJat();
                // Re-read so that the caller's reference points at the newly chosen folder.
                jatorri = Program.getInputJat();
            }

            if (!helburu.Exists)
            {
                System.Console.WriteLine("\n Errorea: mesedez konfiguratu helburu direktorioa.");
                System.Threading.Thread.Sleep(250);
                Program.setInputHelb();
                helburu = Program.getInputHelb();
            }

            // Only an empty Periodo triggers the prompt; its text is not parsed here.
            if (periodoTemp.Equals(""))
            {
                System.Console.WriteLine("\n Errorea: mesedez konfiguratu periodoa.");
                System.Threading.Thread.Sleep(250);
                Program.setTiming();
            }
        }

        public static int configuratuZehatzaKonfig()
        {
            Console.WriteLine("Konfigurazio Aurreratua");
            Console.WriteLine("0. Exit");
            Console.WriteLine("1. Set jatorri direktorioa");
            Console.WriteLine("2. Set helburu direktorioa");
            Console.WriteLine("3. Set periodoa");

            // Parsed the same way as the main menu; the caller acts only on 1 to 3.
            return Convert.ToInt32(Console.ReadLine());
        }

        /// <summary>
        /// Prompts for all three settings in turn, and each one is saved to config.xml as soon as
        /// it is entered.
        /// </summary>
        public static void configuratu()
        {
            Console.WriteLine("Konfigurazio orokorra");
            Program.setInputJat();
            Program.setInputHelb();
            Program.setTiming();
        }

        public static void hasieraketak()
        {
            Console.WriteLine("hasieraketak egiten");
            try {
                XmlDocument xmlDoc = new XmlDocument();
                // Read from the executable's folder rather than the working directory, which is
                // the same path every setter writes.
                xmlDoc.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
                XmlElement Helburu = (XmlElement)xmlDoc.SelectSingleNode("//Config/Helburu");
                // A missing element leaves the field empty, which later makes the getters or
                // checkConfigurazioa prompt for it.
                helburuTemp = Helburu != null ? Helburu.InnerText : "";
                Console.WriteLine("helburuTemp: " + helburuTemp);
                XmlElement Jatorri = (XmlElement)xmlDoc.SelectSingleNode("//Config/Jatorri");
                jatorriTemp = Jatorri != null ? Jatorri.InnerText : "";
                Console.WriteLine("jatorriTemp: " + jatorriTemp);
                XmlElement Periodo = (XmlElement)xmlDoc.SelectSingleNode("//Config/Periodo");
                periodoTemp = Periodo != null ? Periodo.InnerText : "";
                Console.WriteLine("periodoTemp: " + periodoTemp);
                System.Threading.Thread.Sleep(250);
            }
            catch (FileNotFoundException)
            {
                // Writes a file holding only an empty Config root, and the fields stay empty.
                Program.sortuConfig();
            }
            catch (XmlException) {
                // A malformed file is overwritten by the empty one, so any settings it held are
                // lost.
                Program.sortuConfig();

            }
        }

        private static int menua()
        {
            Console.WriteLine();
            Console.WriteLine("\rCustom Server Backup Script");
            Console.WriteLine("Made By: JaneRoe\r\n");
            Console.WriteLine("0. Programa itxi");
            Console.WriteLine("1. Aplikazioa periodikoki egikaritu");
            Console.WriteLine("2. Zehaztapen orokorrak");
            Console.WriteLine("3. Zehaztapen aurreratuak");
            Console.WriteLine("4. Egizu backup-a orain!");

            return Convert.ToInt32(Console.ReadLine());
            
        }

        /// <summary>
        /// Overwrites config.xml with a bare Config root. The setters need that root because they
        /// append under the first Config node.
        /// </summary>
        public static void sortuConfig()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode rootNode = xmlDoc.CreateElement("Config");
            xmlDoc.AppendChild(rootNode);
            xmlDoc.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
        }
        public static void setTiming()
        {

            Console.WriteLine("Periodoa ordutan adierazi nahi al duzu? (b=bai, e=ez (minututan)");
            string aukera1 = Console.ReadLine();
            // Answer b selects hours and e selects minutes; any other answer keeps the previous
            // multiplier, held only in memory.
            if (aukera1.Equals("b"))
            {
                gOrdutan = 60;
            }
            else if (aukera1.Equals("e"))
            {
                gOrdutan = 1; //Ez bada ezer ematen minututan gordetzen da.
            }
            
            Console.WriteLine("Sartu nahi duzun periodoa");
            string periodoa = Console.ReadLine();

            // Parsed before the file is touched, so text that is not an integer throws
            // FormatException and nothing is saved. Leading and trailing spaces are allowed, and
            // the stored value is normalized, e.g. " 05" becomes "5".
            Int32 periodoInt = Convert.ToInt32(periodoa);
            // If config.xml is missing, sortuConfig recreates it and the loop loads it again;
            // break ends the loop after a successful save.
            while (true)
            {
                try {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
                    XmlElement pathNode = (XmlElement)xmlDoc.SelectSingleNode("//Config/Periodo");
                    // The old element is removed first so that a later SelectSingleNode finds the
                    // new value.
                    if (pathNode != null) { pathNode.ParentNode.RemoveChild(pathNode); }
                    XmlNodeList eltName = xmlDoc.SelectNodes("//Config");
                    XmlNode pathChild = xmlDoc.CreateElement("Periodo");
                    pathChild.InnerText = periodoInt.ToString();
                    // The field is updated before Save, so it holds the new value even if the
                    // write fails.
                    periodoTemp = pathChild.InnerText;
                    // Appends under the first Config node found.
                    eltName[0].AppendChild(pathChild);
                    xmlDoc.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
                }
                catch (FileNotFoundException)
                {
                    sortuConfig();
                    continue;
                }
                break;
            }
        }

        public static void programRun()
        {
            //Exekutatzeko Backup-a exekutatuko du

            System.IO.DirectoryInfo inputJat = Program.getInputJat();
            System.IO.DirectoryInfo inputHelb = Program.getInputHelb();
            Console.WriteLine("Check Jatorri eta helburu");
            checkConfigurazioa(ref inputJat, ref inputHelb);
            Console.WriteLine("egunekoa sortu");
            System.IO.DirectoryInfo egunekoFolder = createFolderEgunekoa(inputHelb);
            // Runs a single pass, then waits for a key so the output stays on screen before the
            // menu returns.
            DirectoryCopy(inputJat.FullName, egunekoFolder.FullName);
            Console.WriteLine("Bukatu da, sakatu edozein tekla...");
            Console.ReadKey();
        }
        public static void setInputJat()
        {
            Console.WriteLine("Aukeratu jatorri fitxategia");
            FolderBrowserDialog folderDialogSelectLocation = new FolderBrowserDialog();
            // Cancelling leaves both config.xml and jatorriTemp unchanged.
            if (folderDialogSelectLocation.ShowDialog() == DialogResult.OK)
            {
                Console.WriteLine("Aukeratutako direktorio Jatorria-> " + folderDialogSelectLocation.SelectedPath);


                string path = folderDialogSelectLocation.SelectedPath;
                // Uses the same load, replace and save loop as setTiming: a missing file is
                // recreated and the write is retried.
                while (true)
                {
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
                        XmlElement pathNode = (XmlElement)xmlDoc.SelectSingleNode("//Config/Jatorri");
                        if (pathNode != null) { pathNode.ParentNode.RemoveChild(pathNode); }
                        XmlNodeList eltName = xmlDoc.SelectNodes("//Config");
                        XmlNode pathChild = xmlDoc.CreateElement("Jatorri");
                        pathChild.InnerText = path;
                        jatorriTemp = pathChild.InnerText;
                        eltName[0].AppendChild(pathChild);
                        xmlDoc.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
                    }
                    catch (FileNotFoundException)
                    {
                        Program.sortuConfig();
                        continue;
                    }
                    break;
                }
            }

        }

        public static void setInputHelb()
        {
            Console.WriteLine("Aukeraty helburu fitxategia");
            FolderBrowserDialog folderDialogSelectLocation = new FolderBrowserDialog();
            // Cancelling leaves both config.xml and helburuTemp unchanged.
            if (folderDialogSelectLocation.ShowDialog() == DialogResult.OK)
            {
                Console.WriteLine("Aukeratutako direktorio helburua-> " + folderDialogSelectLocation.SelectedPath);


                string path = folderDialogSelectLocation.SelectedPath;
                while (true)
                {
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
                        XmlElement pathNode = (XmlElement)xmlDoc.SelectSingleNode("//Config/Helburu");
                        if (pathNode != null) { pathNode.ParentNode.RemoveChild(pathNode); }
                        XmlNodeList eltName = xmlDoc.SelectNodes("//Config");
                        XmlNode pathChild = xmlDoc.CreateElement("Helburu");
                        pathChild.InnerText = path;
                        helburuTemp = pathChild.InnerText;
                        eltName[0].AppendChild(pathChild);
                        xmlDoc.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
                        System.Console.WriteLine("--ATAZA BUKATUTA--");
                    }
                    catch (FileNotFoundException)
                    {
                        Program.sortuConfig();
                        continue;
                    }
                    break;
                }
            }

        }

        public static DirectoryInfo getInputJat()
        {
            try
            {
                // DirectoryInfo does not check that the folder exists; only an empty or malformed
                // path throws ArgumentException here.
                return new DirectoryInfo(jatorriTemp);
            }
            catch (ArgumentException)
            {
                Console.WriteLine("Aizak! direktorioa ez du topatu edo ez duzu ezarri, saiatu jatorria ezartzen...\n");
                System.Threading.Thread.Sleep(250);
                Program.setInputJat();

                // Retries after the prompt, so each cancelled dialog leads to another prompt
                // through this recursion.
                return Program.getInputJat();
            }
            
        }
        public static DirectoryInfo getInputHelb()
        {
            try
            {
                return new DirectoryInfo(helburuTemp);
            }
            catch (ArgumentException)
            {
                Console.WriteLine("Aizak! helburu direktorioa ez du topatu edo ez duzu ezarri, saiatu ezartzen...\n");
                System.Threading.Thread.Sleep(250);
                Program.setInputHelb();

                // Same retry as getInputJat, recursing until helburuTemp forms a usable path.
                return Program.getInputHelb();
            }
            
        }

        private static void DirectoryCopy(string sourceDirName, string destDirName)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Only the subfolders of the source are copied; files at its top level are not.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Iterate through each subdirectory.
            foreach (DirectoryInfo subdir in dirs)
            {
                // Create the subdirectory.
                string temppath = System.IO.Path.Combine(destDirName, subdir.Name);

                // A subfolder that already exists in the destination is skipped whole, even if its
                // contents changed. New subfolders are copied in full by auxCopy.
                if (!Directory.Exists(temppath))
                {
                    auxCopy(subdir.FullName, temppath, true);
                }
            }

        }

        private static void auxCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: " + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = System.IO.Path.Combine(destDirName, file.Name);
                // overwrite is false, so a file already present at the target makes CopyTo throw
                // IOException, which stops the copy.
                file.CopyTo(temppath, false);
            }
            // DirectoryCopy always passes true and the recursion passes the same value on, so the
            // whole tree below each subfolder is copied.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = System.IO.Path.Combine(destDirName, subdir.Name);
                    auxCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
            
        }
    }
}
