/*
 * Produces a PDF by writing the subclass's data, plus the stored header, as a JSON script next to
 * an HTML template, then running a bundled wkhtmltopdf executable on that template. A subclass
 * supplies GetData. Callers set the header, footer and lang, then call ToPDF with an output path.
 * ToPDF writes DATA.js into the templates folder and builds a file URL whose query names the
 * concrete type and language. It passes that URL to Wkhtmltopdf, which captures the converter's
 * output and applies a one-minute timeout. Utils turns an object's public fields and properties
 * into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace com.torroria
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public abstract class TemplatePrinter
    {
        /// <summary>
        /// Holds an anonymous object whose five property names become the JSON keys under "header".
        /// It stays null until SetHeader is called, and is then serialized as null.
        /// </summary>
        protected Object header;
        public string footer;
        public string lang;
        /// <summary>
        /// The returned dictionary must be mutable and must not already contain "header", because
        /// ToPDF calls Add with that key and Add throws on a duplicate.
        /// </summary>
        protected abstract Dictionary<string, Object> GetData();

        public void SetHeader(string Nome, string Morada, string Localidade, string CodigoPostal, string Produtor)
        {
            header = new { Nome, Morada, Localidade, CodigoPostal, Produtor };
        }

        public void ToPDF(string outputPDF)
        {
            string path_assembly = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path_templates = path_assembly + "\\templates";
            // For a subclass named Invoice with lang "pt", the URL ends in
            // "?content=Invoice&lang=pt". A null lang gives an empty value.
            var path_url = new Uri(path_templates + "\\print.html").AbsoluteUri + "?content=" + GetType().Name + "&lang=" + Uri.EscapeDataString(lang ?? "");

            string outputDATA = path_templates + "\\DATA.js";

            try
            {
                var serializerSettings = new JsonSerializerSettings{
                    Formatting = Formatting.None,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects,                    
                };
                var data = GetData();
                data.Add("header", header);
                // Produces "var DATA={...};", which exposes the data as a global script variable.
                File.WriteAllText(outputDATA, "var DATA=" + JsonConvert.SerializeObject(data, serializerSettings) + ";");
                string[] args =
                {
                    "--footer-left " + QuoteArgument(footer),
                    "--footer-right \"Copyright © 2016 TorroRia Software, Lda\"",
                    "--header-center \"[date] [time]\"",
                    "--header-right \"[page] / [toPage]\"",
                    "--footer-font-size 8",
                    "--header-font-size 8",                    
                    path_url,
                    QuoteArgument(outputPDF)
                };
                Wkhtmltopdf(path_templates, args);
            }
            catch (Exception e)
            {
                // Wraps any failure, whether from GetData, the duplicate header key, the file
                // write or the converter, and adds the URL and output path.
                throw new Exception("Problem generating PDF from HTML, URLs: " + path_url + ", outputFilename: " + outputPDF, e);
            }
            // Reached only when no exception was thrown, since the catch rethrows.
            File.Delete(outputDATA);
        }

        /// <summary>
        /// Applies Windows command-line quoting. Backslashes before a quote are doubled and the
        /// quote is escaped, and trailing backslashes are doubled so they cannot escape the closing
        /// quote. For example, C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        public static void Wkhtmltopdf(string workingDirectory, string[] args)
        {
            string path_assembly = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            using (var p = new Process())
            {
                p.StartInfo.FileName = path_assembly + "\\wkhtmltopdf\\wkhtmltopdf.exe";
                // Elements are joined with spaces, so each one must already be quoted where
                // needed. The URL needs no quotes because AbsoluteUri percent-escapes spaces.
                p.StartInfo.Arguments = string.Join(" ", args);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardInput = true;                
                p.StartInfo.WorkingDirectory = workingDirectory;
                p.StartInfo.CreateNoWindow = true;

                StringBuilder output = new StringBuilder();
                StringBuilder error = new StringBuilder();

                // 60,000 ms, applied separately to each of the three waits below.
                const int timeout = 1000 * 60;

                using (var outputWaitHandle = new AutoResetEvent(false))
                using (var errorWaitHandle = new AutoResetEvent(false))
                {
                    // A null line marks the end of the stream. Setting the handle lets the exit
                    // check wait until every line has been appended.
                    p.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                            outputWaitHandle.Set();
                        else
                            output.AppendLine(e.Data);
                    };
                    p.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                            errorWaitHandle.Set();
                        else
                            error.AppendLine(e.Data);
                    };

                    p.Start();

                    // Both pipes are drained asynchronously after Start so the converter cannot
                    // stall on a full output buffer.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    if (p.WaitForExit(timeout) &&
                        outputWaitHandle.WaitOne(timeout) &&
                        errorWaitHandle.WaitOne(timeout))
                    {
                        // Process completed. Check process.ExitCode here.
                        switch (p.ExitCode) {
                            // Exit code 2 is accepted as success alongside 0. Any other code
                            // throws with the captured stderr text.
                            case 0:
                            case 2:
                                break;
                            default:
                                throw new Exception(error.ToString());                                
                        }
                    }
                    else
                    {
                        // Timed out: the converter is stopped and waited for, so no output arrives
                        // after the handles are released, and the PDF counts as failed.
                        if (!p.HasExited)
                            p.Kill();
                        p.WaitForExit();
                        throw new Exception("Timed out: " + error.ToString());
                    }

                }
            }
        }
    }

    /// <summary>
    /// ObjectToDictionary merges public static and instance fields and properties by name. A null
    /// object throws, and a field and property with the same name make the final ToDictionary
    /// throw.
    /// </summary>
    class Utils
    {
        /// <summary>
        /// http://stackoverflow.com/questions/1042339/c-sharp-object-to-dictionary
        /// </summary>
        public static Dictionary<string, Object> ObjectToDictionary(Object obj)
        {            
            Dictionary<string, Object> dict_field = obj.GetType().GetFields().ToDictionary(field => field.Name, field => field.GetValue(obj));
            Dictionary<string, Object> dict_prop = obj.GetType().GetProperties().ToDictionary(prop => prop.Name, prop => prop.GetValue(obj));
            return dict_field.Concat(dict_prop).ToDictionary(o => o.Key, o => o.Value);
        }
    }
}
