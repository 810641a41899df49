namespace check_windows_dns {
    using System;
    
    internal static class check_windows_dns {
        const string AUTHOR = "Sample Tools Ltd";
        const string EMAIL = "support@sampletools.example";
        const string PROGRAMNAME = "check_windows_dns";
        const string VERSION = "Version 1.5";
        private static int _returnCode;
        const int OK = 0;
        const int WARNING = 1;
        const int CRITICAL = 2;
        const int UNKNOWN = 3;
        static int ReturnCode {
            get {
                return _returnCode;
            }
            set {
                // The stored code only ever rises, so a later lower value is ignored. Once WARNING
                // (1) is set, assigning OK (0) leaves it at 1.
                if ((value > _returnCode)) {
                    _returnCode = value;
                }
            }
        }
        
        /// <summary>
        /// A folder may be given instead of the full file path, because callDCdiag appends
        /// \dcdiag.exe when the path does not already end with it.
        /// </summary>
        private static string path = "C:\\Windows\\system32\\dcdiag.exe";
        
        private static bool debug = false;
        
        /// <summary>
        /// The default is in seconds and is multiplied by 1000 for the timer interval.
        /// </summary>
        private static int timeout = 300;
        
        private static System.Timers.Timer _timer;

        static check_windows_dns() {
            _returnCode = OK;
            // Assigning through the property rather than the field is what attaches pluginTimedout
            // to Elapsed.
            timer = new System.Timers.Timer();
        }

        static System.Timers.Timer timer {
            get {
                return _timer;
            }
            // On a static member, Synchronized locks on the type, so concurrent assignments swap
            // the timer and its handler one at a time.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                // Delegates built from the same static method compare equal, so this fresh
                // delegate is enough for -= to detach the handler attached to the previous timer.
                System.Timers.ElapsedEventHandler handler = new System.Timers.ElapsedEventHandler(pluginTimedout);
                if ((_timer != null)) {
                    _timer.Elapsed -= handler;
                }
                _timer = value;
                if ((_timer != null)) {
                    _timer.Elapsed += handler;
                }
            }
        }
        
        [System.STAThread()]
        public static void Main(string[] args) {
            // Arguments are matched by case-insensitive prefix, so "pathX=..." also counts as
            // path, and the value is the text between the first and second '='. A path argument
            // with no '=' throws here and ends as UNKNOWN. Timeout is in seconds and becomes
            // milliseconds for the timer: 300 gives 300000. A value above 2147483 overflows the
            // checked multiply, and zero or a negative value is rejected by Interval; both end as
            // UNKNOWN. WARNING needs both non-empty output and a non-zero dcdiag exit code. Either
            // one alone reports OK.
            try {
                
                // por cada argumento establecido
                foreach (string arg in args) {
                    
                    // procesa path
                    if (arg.ToLower().StartsWith("path")) {
                        // analiza valor
                        path = arg.Split('=')[1];
                    }
                    
                    // procesa debug
                    if (arg.ToLower().StartsWith("debug")) {
                        // establece modo de depuración
                        debug = true;
                    }
                    
                    // procesa version
                    if (arg.ToLower().StartsWith("version")) {
                        // Display version and exit
                        PrintVersion();
                    }
                    
                    // procesa usage
                    if (arg.ToLower().StartsWith("usage")) {
                        // mustra formato de uso y sale
                        PrintUsage();
                    }
                    
                    // procesa help
                    if (arg.ToLower().StartsWith("help")) {
                        // mustra textos de ayuda y sale
                        PrintHelp();
                    }
                    
                    // procesa timeout
                    if (arg.ToLower().StartsWith("timeout=")) {
                        // analiza valor
                        timeout = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(arg.Split('=')[1]);
                    }
                }
                
                // comprueba si debug está activado
                if (debug) {
                    // muestra valor de timeout
                    System.Console.WriteLine(("Timeout: " + Convert.ToString(timeout)));
                }
                
                // define el intervalo de espera transcurrido antes de salir por timeout
                timer.Interval = checked(timeout * 1000);
                // inicia el timer
                timer.Enabled = true;
                
                // ejecuta dcdiag
                string dcdiag_stdout = callDCdiag(path, " /q /test:dns");
                
                // salto de línea gráfica
                dcdiag_stdout = dcdiag_stdout.Replace("\r\n", " - ");
                
                // comprueba si debug está activado
                if (debug) {
                    // muestra resultado de la ejecución dcdiag
                    System.Console.WriteLine(dcdiag_stdout);
                }
                
                // comprueba resultado de la ejecución dcdiag
                if (((dcdiag_stdout.Length > 0) 
                            & (ReturnCode != OK))) {
                    // sale con warning
                    ExitToNagios(WARNING, ("dcdiag found errors in DNS config: " + dcdiag_stdout));
                }
                else {
                    // no hay fallos, sale con retorno OK
                    ExitToNagios(OK, "dcdiag found no errors in DNS config.");
                }
            }
            catch (System.Exception e) {
                
                // stack trace
                if (debug) {
                    // Only the stack trace is printed in debug mode. The message goes out with the
                    // UNKNOWN result below.
                    System.Console.WriteLine(("Exception" + e.StackTrace));
                }
                
                // sale con error unknown
                ExitToNagios(UNKNOWN, ("UNKNOWN - Internal Plugin Error. " + e.Message));
            }
        }
        
        public static string callDCdiag(string path, string cmdArgs) {
            // Standard output is read to the end before WaitForExit. If the order were reversed,
            // dcdiag could block on a full pipe while this process waits for it to exit. A
            // non-zero exit code from dcdiag only raises ReturnCode to WARNING. The output text is
            // returned either way.
            try {
                
                // comprueba si el path termina con el nombre de la aplicación dcdiag
                if (!path.EndsWith("\\dcdiag.exe")) {
                    // añade al path el fixpath
                    path = (path + "\\dcdiag.exe");
                }

                // check if the dcdiag.exe exists
                if (!System.IO.File.Exists(path)) {
                    // sale con error unknown
                    ExitToNagios(UNKNOWN, ("UNKNOWN - File not found (" + path + ")"));
                }
                
                // inicializa objeto info del process
                System.Diagnostics.ProcessStartInfo dcdiagStartInfo = new System.Diagnostics.ProcessStartInfo();
                
                // asigna el path de la aplicación dcdiag
                dcdiagStartInfo.FileName = path;
                // establece argumentos
                dcdiagStartInfo.Arguments = cmdArgs;
                
                // no ejecuta el programa en el shell del sistema operativo
                dcdiagStartInfo.UseShellExecute = false;
                // establece dialogo de error
                dcdiagStartInfo.ErrorDialog = false;
                // no crea ventana de proceso
                dcdiagStartInfo.CreateNoWindow = true;
                // establece la salida estandard
                dcdiagStartInfo.RedirectStandardOutput = true;
                
                // ejecuta el programa
                System.Diagnostics.Process dcdiag = System.Diagnostics.Process.Start(dcdiagStartInfo);

                // captura salida estandar
                System.IO.StreamReader stdoutReader = dcdiag.StandardOutput;
                // guarda la salida estándar en una variable
                string stdoutValue = stdoutReader.ReadToEnd();
                
                // cierra handle
                stdoutReader.Close();
                
                // espera a que termine el proceso
                dcdiag.WaitForExit();
                
                // captura código de salida
                if (dcdiag.ExitCode != OK) {
                    // encontró un código de error
                    ReturnCode = WARNING;
                }
                
                // retorna resultado
                return stdoutValue;
            }
            catch (Exception e) {
                
                // comprueba si está activo el modo debug
                if (debug) {
                    // muestra pila de error
                    System.Console.WriteLine(e.StackTrace);
                }
                
                // sale con error unknown
                ExitToNagios(UNKNOWN, ("UNKNOWN - Error calling dcdiag.exe " + e.Message));
                // ExitToNagios ends the process, so this return is never reached at run time. It
                // exists only because every path of the method must return a value.
                return null;
            }
        }
        
        /// <summary>
        /// The timer is disabled first so that its Elapsed handler cannot start a second exit while
        /// this one is printing. Every call ends the process, and the code given becomes the exit
        /// code. OK, WARNING and CRITICAL get a status prefix. UNKNOWN prints the message as given,
        /// because callers already put "UNKNOWN -" in it. With a null message only blank lines
        /// appear.
        /// </summary>
        public static void ExitToNagios(int returnCode, string message) {
            
            // desactiva el timer
            timer.Enabled = false;
            
            // comprueba el codigo de retorno
            if ((returnCode == OK)) {
                // print status and message
                System.Console.WriteLine(("OK - " 
                                + (message + "\r\n")));
            }
            else if ((returnCode == WARNING)) {
                // print status and message
                System.Console.WriteLine(("WARNING - " 
                                + (message + "\r\n")));
            }
            else if ((returnCode == CRITICAL)) {
                // print status and message
                System.Console.WriteLine(("CRITICAL - " 
                                + (message + "\r\n")));
            }
            else if ((returnCode == UNKNOWN)) {
                // print message
                System.Console.WriteLine((message + "\r\n"));
            }
            // set exit code
            System.Environment.Exit(returnCode);
        }
        
        /// <summary>
        /// Elapsed runs on a thread-pool thread, so this exit ends the process even while Main is
        /// still blocked on dcdiag.
        /// </summary>
        public static void pluginTimedout(object sender, System.EventArgs e) {
            ExitToNagios(UNKNOWN, ("UNKNOWN - Plugin terminated. Timeout achieve (" + Convert.ToString(timeout) + " sec)"));
        }
        
        /// <summary>
        /// This exits with UNKNOWN, so any arguments after help are never processed.
        /// </summary>
        public static void PrintHelp() {
            System.Console.WriteLine();
            System.Console.WriteLine((PROGRAMNAME + " - " + VERSION));
            System.Console.WriteLine(("Copyright (C) 2013-" 
                            + (Convert.ToString(System.DateTime.Now.Year) + (" " + AUTHOR))));
            System.Console.WriteLine(("Report Bugs to:" + EMAIL));
            System.Console.WriteLine();
            System.Console.WriteLine((PROGRAMNAME + " plugin for monitoring. Checks windows DNS service"));
            System.Console.WriteLine();
            System.Console.WriteLine("Usage:");
            System.Console.WriteLine("     path     - Full Path to dcdiag (default: C:\\Windows\\system32\\dcdiag.exe)");
            System.Console.WriteLine("     timeout  - Seconds before the plugin times out (default = 300)");
            System.Console.WriteLine("     version  - Plugin version");
            System.Console.WriteLine("     help     - Show this text");
            System.Console.WriteLine("     debug    - Print details. NOT for use in production");
            
            // exit
            ExitToNagios(UNKNOWN, null);
        }
        
        /// <summary>
        /// This exits with UNKNOWN, so any arguments after usage are never processed.
        /// </summary>
        public static void PrintUsage() {
            System.Console.WriteLine();
            System.Console.WriteLine((PROGRAMNAME + " path=<Fullpath>\r\n"));
            System.Console.WriteLine(("Copyright (C) 2013-" 
                            + (Convert.ToString(System.DateTime.Now.Year) + (" " + AUTHOR))));
            System.Console.WriteLine(("Report Bugs to:" + EMAIL));
            
            // exit
            ExitToNagios(UNKNOWN, null);
        }
        
        /// <summary>
        /// This exits with UNKNOWN, so any arguments after version are never processed.
        /// </summary>
        public static void PrintVersion() {
            System.Console.WriteLine();
            System.Console.WriteLine((PROGRAMNAME + " - " + VERSION));
            System.Console.WriteLine(("Copyright (C) 2013-" 
                            + (Convert.ToString(System.DateTime.Now.Year) + (" " + AUTHOR))));
            System.Console.WriteLine(("Report Bugs to:" + EMAIL));
            
            // exit
            ExitToNagios(UNKNOWN, null);
        }
    }
}
