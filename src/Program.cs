/*
 * Shows a numbered console menu, runs the chosen action, waits for a key and then calls Main again
 * to show the menu once more. The tester actions first kill any running "Launcher" and "Zallavik"
 * processes. They then copy a set of three .ini files from the simulator folder into the tool's
 * own folder under SAT_TOOLS and launch the tool's executable through a short-lived cmd "start".
 * The other actions run every file in external_resources one after another, or open the .ini files
 * in Notepad. All paths are relative, so they resolve against the process's current working
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;


namespace SAT_Tools
{
    class Program
    {
        /// <summary>
        /// Relative to the current directory, not to the executable's location; editFile and
        /// copyFile read the .ini files from here.
        /// </summary>
        static readonly string _simulatorPath = ".\\Application";
        static readonly string _satToolsPath = ".\\SAT_TOOLS";
        static readonly string _babelConfigDefault = "JALTALORBabelConfigDefault.ini";
        static readonly string _babelConfig = "JALTALORBabelConfig.ini";
        static readonly string _babelConfigLocal = "JALTALORBabelConfigLocal.ini";
        static readonly string _3DoFConfigDefault = "JALTALOR3DOFConfigDefault.ini";
        static readonly string _3DoFConfig = "JALTALOR3DOFConfig.ini";
        static readonly string _3DoFConfigLocal = "JALTALOR3DOFConfigLocal.ini";
        /// <summary>
        /// Shared scratch fields that editFile and copyFile overwrite on every call; each value is
        /// only read within the call that set it.
        /// </summary>
        static string sourcePath = "";
        static string destinationPath = "";

     

        static void Main(string[] args)
        {
            int option = 0;
            bool optionOk = false;
            var validOptions = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

            // Redraws the whole menu until the input parses as an integer in validOptions; "0",
            // "11" or "abc" all loop again.
            while (!optionOk)
            {
                Console.Clear();
                logConsole("SAT Tools Launcher");
                logConsole("");
                logConsole("Opciones disponibles:");
                logConsole("");
                logConsole("1. Ejecutar testeo MODULOS BABEL (MS-DOS)");
                logConsole("2. Ejecutar testeo MODULOS BABEL (WINDOWS)");
                logConsole("3. Ejecutar testeo MODULOS MOTO");
                logConsole("4. Ejecutar testeo PLATAFORMA MOVIMIENTO (MS-DOS)");
                logConsole("5. Ejecutar testeo PLATAFORMA MOVIMIENTO (WINDOWS)");
                logConsole("6. Ejecutar testeo FFB");
                logConsole("7. Ejecutar UDPCALIBRATOR");
                logConsole("8. Instalar dependencias externas");
                logConsole("9. Editar .ini BABEL");
                logConsole("10. Editar .ini PLATAFORMA MOVIMIENTO");
                logConsole("");
                logConsole("Indique la opción que desea y pulse enter");
                logConsole("");

                string input = Console.ReadLine();

                // int.TryParse tolerates surrounding whitespace, so " 3" selects option 3.
                optionOk = int.TryParse(input, out option) && validOptions.Contains(option);
            }

            // The loop above guarantees option is between 1 and 10 here.
            switch (option)
            {
                case 1:
                    Console.Clear();
                    // The named processes are killed before the config copy and the tool launch
                    // begin.
                    closeApplications();
                    copyBabelConfigFromSim("SMKBABEL_TOOLKIT");
                    startApp("SMKBABEL_TOOLKIT", "SMKBABEL_TESTPROGRAM.exe");
                    break;

                case 2:
                    Console.Clear();
                    closeApplications();
                    copyBabelConfigFromSim("SMKBABEL_MODULETESTER");
                    startApp("SMKBABEL_MODULETESTER", "SMKBABEL_MODULETESTER.exe");
                    break;

                case 3:
                    Console.Clear();
                    closeApplications();
                    copyBabelConfigFromSim("SMKBABEL_MOTOTESTER");
                    startApp("SMKBABEL_MOTOTESTER", "SMKBABEL_MOTOTESTER.exe");
                    break;

                case 4:
                    Console.Clear();
                    closeApplications();
                    copy3DoFConfigFromSim("JALTALOR3DOF_TOOLKIT");
                    startApp("JALTALOR3DOF_TOOLKIT", "JALTALOR3DOF_TESTPROGRAM.exe");
                    break;

                case 5:
                    Console.Clear();
                    closeApplications();
                    copy3DoFConfigFromSim("JALTALOR3DOF_TESTPROGRAM_JOYSTICK");
                    startApp("JALTALOR3DOF_TESTPROGRAM_JOYSTICK", "JALTALOR3DOFMB_TESTPROGRAM_JOYSTICK.exe");

                    break;
                case 6:
                    Console.Clear();
                    closeApplications();
                    copyBabelConfigFromSim("SMKBABEL_FFBTESTAPP");
                    startApp("SMKBABEL_FFBTESTAPP", "SMKBABEL_FFBTESTAPP.exe");
                    break;

                case 7:
                    Console.Clear();
                    // Unlike the other tester options, this one neither closes processes nor
                    // copies config files.
                    startApp("SMKBABEL_UDPCALIBRATOR", "SMKBABEL_UDPCALIBRATOR.exe");

                    break;
                case 8:
                    Console.Clear();
                    installExternalResources();
                    break;



                case 9:
                    Console.Clear();
                    // Each file opens only if it exists in the simulator folder; missing ones are
                    // skipped without a message.
                    editFile(_babelConfigDefault);
                    editFile(_babelConfig);
                    editFile(_babelConfigLocal);
                    break;
                case 10:
                    Console.Clear();
                    editFile(_3DoFConfigDefault);
                    editFile(_3DoFConfig);
                    editFile(_3DoFConfigLocal);
                    break;
                default: break;
            }
            logConsole("");
            logConsole("Pulsa cualquier tecla para continuar...");
            Console.ReadKey();
            // Restarting recurses into Main, so each menu cycle adds one stack frame and passes
            // the same args through.
            RestartApp(args);
        }

        public static void logConsole(string message)
        {
            Console.WriteLine(message);
        }

        public static void installExternalResources()
        {   
            // Only files directly inside external_resources are taken, in the order the file
            // system returns them.
            string[] externalResources = Directory.GetFiles(_satToolsPath + "\\external_resources");
            foreach (var item in externalResources)
            {
                try
                {
                    // Shell execution lets non-executable files, such as installer packages, open
                    // through their associated program.
                    Process p = new Process()
                    {
                        StartInfo = { UseShellExecute = true, FileName = item }
                    };
                    if (p.Start())
                    {
                        logConsole("Ejecutando: " + item);
                        logConsole("Esperando finalización...");
                    }
                    // Waiting here makes the resources run strictly one at a time.
                    p.WaitForExit();
                    p.Dispose();
                }
                catch (Exception ex)
                {
                    // A failure on one item is logged and the loop moves on to the next file.
                    logConsole("Error al abrir " + item + $" -> {ex.Message}");
                }
            }
        }

        public static void startApp(string folder, string filename)
        {
            // For example, folder "SMKBABEL_MOTOTESTER" and file "SMKBABEL_MOTOTESTER.exe" give
            // ".\SAT_TOOLS\SMKBABEL_MOTOTESTER\SMKBABEL_MOTOTESTER.exe".
            string path = _satToolsPath + "\\" + folder + "\\" + filename;
            try
            {
                Process p = new Process();
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = "cmd.exe";
                // "/d" sets the started program's working directory to the tool folder, the same
                // folder the .ini files were copied into. "/k" keeps cmd alive until it is killed
                // below.
                p.StartInfo.Arguments = "/k start /d " + _satToolsPath + "\\" + folder + " " + path;
                p.Start();
                // Kills only the cmd started above, once the 2.5 s sleep has given "start" time to
                // launch the tool.
                Thread.Sleep(2500);
                p.Kill();
                p.Dispose();
            }
            catch (Exception)
            {
                // Only the file name is reported; the exception's message is not shown.
                logConsole("Error al abrir " + filename);
            }
        }


        public static void editFile(string fileName)
        {
            try
            {
                sourcePath = Path.Combine(_simulatorPath, fileName);

                if (File.Exists(sourcePath))
                {
                    // Notepad is not waited on, so options 9 and 10 can open up to three editor
                    // windows at once.
                    Process.Start("notepad.exe", _simulatorPath + "\\" + fileName);
                    logConsole("Abierto archivo: " + fileName);
                }
            }
            catch (Exception ex)
            {
                logConsole("Error al abrir el archivo " + fileName + ": " + ex.Message);
            }
        }



        public static void RestartApp(string[] args)
        {
            Console.Clear();
            // The restart runs inside the current Main call rather than as a new process.
            Main(args);

        }
        public static void copyBabelConfigFromSim(string destinationFolder)
        {

            // The three files are copied independently, so a missing or failing one does not stop
            // the others. Only successful copies print a confirmation.
            if (copyFile(destinationFolder, _babelConfigDefault))
            {
                logConsole(_babelConfigDefault + " copiado correctamente desde el simulador");

            }
            if (copyFile(destinationFolder, _babelConfig))
            {
                logConsole(_babelConfig + " copiado correctamente desde el simulador");
            }
            if (copyFile(destinationFolder, _babelConfigLocal))
            {
                logConsole(_babelConfigLocal + " copiado correctamente desde el simulador");
            }
        }
        public static void copy3DoFConfigFromSim(string destinationFolder)
        {

          
            if (copyFile(destinationFolder, _3DoFConfigDefault))
            {
                logConsole(_3DoFConfigDefault + " copiado correctamente desde el simulador");

            }
            if (copyFile(destinationFolder, _3DoFConfig))
            {
                logConsole(_3DoFConfig + " copiado correctamente desde el simulador");
            }
            if (copyFile(destinationFolder, _3DoFConfigLocal))
            {
                logConsole(_3DoFConfigLocal + " copiado correctamente desde el simulador");
            }
        }

        public static void closeApplications()
        {
            // Every process with this name is killed, followed by a 2.5 s pause each, so two
            // instances add 5 s before the next step.
            foreach (var process in Process.GetProcessesByName("Launcher"))
            {
                process.Kill();
                logConsole("Actualizador cerrado");
                Thread.Sleep(2500);
            }


            // Runs after all "Launcher" processes have been handled, so its pauses add to theirs.
            foreach (var process in Process.GetProcessesByName("Zallavik"))
            {
                process.Kill();
                logConsole("Simulador cerrado");
                Thread.Sleep(2500);
            }
        }
        /// <summary>
        /// Returns true only when the source exists and the copy completes. A missing source
        /// returns false without logging. A copy error, such as a missing destination folder, is
        /// logged and also returns false.
        /// </summary>
        public static bool copyFile(string destinationFolder, string fileName)
        {
            bool success = false;
            try
            {
                sourcePath = Path.Combine(_simulatorPath, fileName);
                // For example, destinationFolder "SMKBABEL_TOOLKIT" and fileName
                // "JALTALORBabelConfig.ini" give
                // ".\SAT_TOOLS\SMKBABEL_TOOLKIT\JALTALORBabelConfig.ini".
                destinationPath = Path.Combine(_satToolsPath + "\\" + destinationFolder, fileName);

                
                if (File.Exists(sourcePath))
                {                    
                    // Overwrite is enabled, so an existing copy in the tool folder is replaced by
                    // the simulator's version.
                    File.Copy(sourcePath, destinationPath, true);
                    success = true;
                   
                }

             

            }
            catch (Exception ex)
            {
                logConsole("Error al copiar el archivo " + fileName+ ": " + ex.Message);
            }
            return success;
        }



    }






}
