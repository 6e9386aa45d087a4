/*
 * Builds a product feedback URL from positional arguments and either saves it as an Internet
 * shortcut file or opens it in a browser. Main takes the version from the arguments or from
 * VersionInfo.cs through ReadVersion. It then picks vendor, edition and IDE text that go into both
 * the URL path and the product name query value. With a target path it writes the shortcut file;
 * otherwise OpenLinkNewWindow finds the .htm handler command in the registry, splits it with
 * CommandLine and starts that program.
 */
using System;
using System.IO;
using Devart.Shell;
using Microsoft.Win32;
using System.Diagnostics;

namespace LinkBuilder
{
    class MainModule
    {
        /// <summary>
        /// Marker looked for in VersionInfo.cs; the version text starts right after it and ends at
        /// the next double quote.
        /// </summary>
        const string _assembly_version = "[assembly: AssemblyVersion(\"";

        /// <summary>
        /// Placeholders: {0} is the path built in uri, {1} the product name with spaces as %20, {2}
        /// the version, and {3} is 1 when opening a browser and 2 when writing a shortcut file.
        /// </summary>
        const string url_format = "http://www.vendor.example/{0}/feedback/?pn={1}&pv={2}&s={3}";
        /// <summary>
        /// Body of an Internet shortcut file in INI form, with the URL filled into {0}.
        /// </summary>
        const string _data_format = "[InternetShortcut]\r\nURL={0}\r\nShowCommand=1";

        const string _product_name = "dbForge";

        /// <summary>
        /// Parts are joined with no separator after the vendor, so {3} brings its own leading space
        /// or encoded comma.
        /// </summary>
        const string _product_name_format = "{0} {1} for {2}{3}"; // product studio, vendor and edition

        const string _product_studio = "Studio";
        const string _product_fusion = "Fusion";

        /// <summary>
        /// %2C is the URL-encoded comma; the spaces in this text become %20 later, when Main
        /// encodes the whole product name.
        /// </summary>
        const string _product_vs_format = "%2C Visual Studio {0} Add-In";
        const string _product_bds_format = "%2C Delphi {0} Add-In";

        const string _product_qb = "Query Builder";
        const string _product_datacomp = "Data Compare";
        const string _product_schemacomp = "Schema Compare";

        const string _product_mysql = "MySQL";
        const string _product_oracle = "Oracle";
        const string _product_mssql = "SQL";

        const string _qbuilder = "querybuilder";
        const string _datacompare = "datacompare";
        const string _schemacompare = "schemacompare";

        const string _ru = "Ru";
        const string _express = "express";

        const string _edition_express = "%2C Express edition";

        [STAThread]
        static void Main(string[] args)
        {

            // Fewer than five arguments ends the run silently, with no message.
            if (args.Length < 5)
            {
                return;
            }

            // A first argument of "-l" means the second is the version itself; any other value is
            // the folder holding VersionInfo.cs, and the second argument is then the shortcut file
            // path.
            string target = args[0];
            string targetPath = string.Empty;
            string version = string.Empty;

            if (target == "-l")
            {
                version = args[1];
            }
            else
            {
                targetPath = args[1];
            }

            string product = args[2];

            string productStudio = args[3].Trim();
            string productBuild = args[4];

            string propEdition = String.Empty;
            // Read only when there are exactly six arguments; with seven or more the edition stays
            // empty.
            if (args.Length == 6)
            {
                propEdition = args[5];
            }

            string uri = string.Empty;

            // In "-l" mode the version is already set, so ReadVersion runs only in file mode and
            // gets args[0] as the folder.
            if (version == string.Empty)
            {
                version = ReadVersion(target);
            }

            if (version == string.Empty)
            {
                return;
            }

            // A three-character version such as "5.0" becomes "5.00"; longer ones such as "10.1"
            // are kept as they are.
            if (version.Length == 3)
            {
                version += "0";
            }

			// A build value equal to the _ru constant, in any case, starts the path with "ru/".
			if (String.Compare(productBuild, _ru, true) == 0)
            {
				uri = _ru.ToLower() + "/";
			}

            // Any product that matches neither of the two other vendor constants falls back to
            // this default.
            string productVendor = _product_mysql;
            if (String.Compare(product, _product_oracle, true) == 0)
            {
                productVendor = _product_oracle;
            }
            else if (String.Compare(product, _product_mssql, true) == 0)
            {
                productVendor = _product_mssql;
            }

            string productEdition = _product_studio;
            string productIde = String.Empty;
            // The path now reads the optional "ru/", then the lower-cased product name and vendor,
            // each followed by "/"; the edition's segment is added below.
            uri += String.Format("{0}/{1}/", _product_name.ToLower(),productVendor.ToLower());

            // Any value other than the studio constant selects a standalone tool, or else the
            // Fusion branch, where the value must name a supported IDE.
            if (String.Compare(productStudio, _product_studio, true) != 0)
            {
                if(String.Compare(productStudio, "QB", true) == 0)
                {
                    productEdition = _product_qb;
                    uri += _qbuilder;
                }
                else if(String.Compare(productStudio, "DATACOMP", true) == 0)
                {
                    productEdition = _product_datacomp;
                    uri += _datacompare;
                    if (String.Compare(product, _product_mssql, true) == 0)
                    {
                        productIde = " Server";
                    }
                }
                else if(String.Compare(productStudio, "SCHEMACOMP", true) == 0)
                {
                    productEdition = _product_schemacomp;
                    uri += _schemacompare;
                    if (String.Compare(product, _product_mssql, true) == 0)
                    {
                        productIde = " Server";
                    }
                }
                else
                {
                    productEdition = _product_fusion;
                    uri += productEdition.ToLower();

                    // An unknown IDE code ends in NotImplementedException, which Main does not
                    // catch.
                    if (string.Compare(productStudio, "VS8", true) == 0)
                    {
                        productIde = string.Format(_product_vs_format, "2005");
                    }
                    else if (string.Compare(productStudio, "VS9", true) == 0)
                    {
                        productIde = string.Format(_product_vs_format, "2008");
                    }
                    else if (string.Compare(productStudio, "VS10", true) == 0)
                    {
                        productIde = string.Format(_product_vs_format, "2010");
                    }
                    else if (string.Compare(productStudio, "BDS5", true) == 0)
                    {
                        productIde = string.Format(_product_bds_format, "2007");
                    }
                    else if (string.Compare(productStudio, "BDS6", true) == 0)
                    {
                        productIde = string.Format(_product_bds_format, "2009");
                    }
                    else if (string.Compare(productStudio, "BDS7", true) == 0)
                    {
                        productIde = string.Format(_product_bds_format, "2010");
                    }
                    else throw new NotImplementedException("Ide type was not specified correctly");
                }
            }
            else
            {
                uri += productEdition.ToLower();
                // The express suffix is added only in the studio branch; elsewhere the sixth
                // argument has no effect.
                if(String.Compare(propEdition, _express, true) == 0)
                {
                    productIde = _edition_express;
                }
            }

            // With name N, edition "Studio", vendor V and no IDE text this gives "N Studio for V",
            // and the next line turns it into "N%20Studio%20for%20V".
            string productName = String.Format(_product_name_format, _product_name, productEdition, productVendor, productIde);
            productName = productName.Replace(" ", "%20");
            string url = String.Format(url_format, uri, productName, version, (targetPath == string.Empty) ? 1 : 2 );

            if (targetPath != string.Empty) // creating url file for uninstall data
            {
                StreamWriter sw = null;
                try
                {
                    // Passing false overwrites any existing file at targetPath.
                    sw = new StreamWriter(targetPath, false);
                    sw.Write(string.Format(_data_format, url));
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
            }
            else // openning url in browser
            {
                try
                {
                    // Any failure while starting the browser is shown in a message box instead of
                    // being thrown.
                    OpenLinkNewWindow(url);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Unable to show product feedback page.", string.Format("Uninstall - {0}", productName), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Reads VersionInfo.cs line by line until a line holds the AssemblyVersion marker, and
        /// returns its first two dot-separated parts as "major.minor". At end of file ReadLine
        /// returns null, so IndexOf throws and the inner catch leaves the loop; with major still
        /// null, the result is an empty string.
        /// </summary>
        static string ReadVersion(string assemblyInfoPath)
        {
            string major = null, minor = null;
            StreamReader str_reader = null;
            try
            {
                // A missing folder or file throws here, and the outer catch returns an empty
                // string.
                str_reader = new StreamReader(Path.Combine(assemblyInfoPath, "VersionInfo.cs"));
                while (true)
                {
                    try
                    {
                        string expression = str_reader.ReadLine();

                        int pos = expression.IndexOf(_assembly_version);
                        if (pos >= 0)
                        {
                            pos += _assembly_version.Length;
                            int end_pos = expression.IndexOf("\"", pos);
                            if (end_pos >= 0)
                            {
                                string version = expression.Substring(pos, end_pos - pos);
                                string[] parts = version.Split('.');
                                major = parts[0];
                                minor = parts[1];
                                break;
                            }
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (str_reader != null)
                {
                    str_reader.Close();
                }
            }

            if (major == null)
            {
                return string.Empty;
            }

            return major + "." + minor;
        }

        private static void OpenLinkNewWindow(string link)
        {
            // Used as the browser when the registry lookups below find nothing.
            string browser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer\\iexplore.exe");
            string args = link;
            string handlerKey = "htmlfile";
            // The default value of the .htm key names the file type's handler class; "htmlfile" is
            // used when the key or value is missing.
            RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(".htm", false);
            if (regKey != null)
            {
                try
                {
                    handlerKey = (string)regKey.GetValue(String.Empty, handlerKey);
                }
                finally
                {
                    regKey.Close();
                }
            }
            // The handler's open command is split with CommandLine: its first token becomes the
            // program and the rest the arguments, where "%1" is replaced by the link or, if
            // absent, the link is appended after a space.
            regKey = Registry.ClassesRoot.OpenSubKey(handlerKey + "\\shell\\open\\command");
            if (regKey != null)
            {
                try
                {
                    string cmdLine = (string)regKey.GetValue(String.Empty, String.Empty);
                    CommandLine parsedLine = new CommandLine();
                    parsedLine.Parse(cmdLine);
                    browser = parsedLine.ExecutablePath;
                    args = parsedLine.ArgumentLine;
                    if (args.Contains("%1"))
                        args = args.Replace("%1", link);
                    else
                        args += " " + link;
                }
                finally
                {
                    regKey.Close();
                }
            }
            ProcessStartInfo info;
            // If the resolved program file does not exist, the link itself is started through the
            // shell, which lets the system choose the handler.
            if (File.Exists(browser))
                info = new ProcessStartInfo(browser, args);
            else
            {
                info = new ProcessStartInfo(link);
                info.UseShellExecute = true;
            }

            Process.Start(info);
        }
    }
}
