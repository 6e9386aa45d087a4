using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Devart.Shell
{
    /// <summary>
    /// Exception, thrown when a command line is incorrectly formed
    /// </summary>
    [Serializable]
    public sealed class CommandLineUsageException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineUsageException"/> class.
        /// </summary>
        public CommandLineUsageException()
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineUsageException"/> class.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public CommandLineUsageException(string message)
            : base(message)
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineUsageException"/> class.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public CommandLineUsageException(string message, Exception innerException)
            : base(message, innerException)
        {}

        /// <summary>
        /// This constructor lets the exception be deserialized, which is needed because it is
        /// marked Serializable.
        /// </summary>
        private CommandLineUsageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {}
    }

    /// <summary>
    /// Class CommandLineOption
    /// </summary>
    public sealed class CommandLineOption
    {
        /// <summary>
        /// Command line option name without option sign. (first symbol)
        /// </summary>
        public string Name;
        /// <summary>
        /// List, that keep parameters of the option.
        /// </summary>
        public List<string> Parameters;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineOption"/> class.
        /// </summary>
        /// <param name="name">Option name.</param>
        public CommandLineOption(string name)
        {
            Name = name;
        }
        /// <summary>
        /// Gets the parameters count.
        /// </summary>
        /// <value>Parameters count.</value>
        public int ParametersCount
        {
            // Parameters stays null until the first AddParameter call, so a count is reported as 0
            // instead of throwing.
            get { return Parameters == null ? 0 : Parameters.Count; }
        }

        /// <summary>
        /// Adds a parameter to the list of parameters of the option.
        /// </summary>
        /// <param name="parameter">Parameter to add.</param>
        public void AddParameter(string parameter)
        {
            if (Parameters == null)
                Parameters = new List<string>();
            Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Class for command line parsing
    /// Assume, that command line built in next format:
    /// TOOLNAME.EXE TASK1 TASK2 ... TASKn -OPTION1[PARAM1 PARAM2 ... PARAMn] -OPTION2 [PARAM1 PARAM2 ... PARAMn] ... -OPTIONn [PARAM1 PARAM2 ... PARAMn].
    /// </summary>
    public sealed class CommandLine
    {
        char optionSign;
        string commandLine;
        string executablePath;
        List<string> arguments = new List<string>();
        List<CommandLineOption> options = new List<CommandLineOption>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLine"/> class.
        /// </summary>
        /// <param name="optionSign">The option sign.</param>
        public CommandLine(char optionSign)
        {
            this.optionSign = optionSign;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLine"/> class.
        /// </summary>
        public CommandLine()
            : this('\0')
        {
        }

        /// <summary>
        ///  Command line parser. If false, has to call Reset and retry to parse command line.
        /// </summary>
        /// <param name="commandLine">Command line to parse.</param>
        /// <returns>true if command is parsed correctly.</returns>
        public bool Parse(string commandLine)
        {
            // The parser always starts clean, so calling Parse twice never mixes the results of
            // the two lines.
            Reset();
            // Index 0 is a nameless option that collects tasks that come before any option sign.
            options.Add(new CommandLineOption(String.Empty));

            this.commandLine = commandLine;

            // The executable is the first token: up to the closing quote when the line starts with
            // a quote, otherwise up to the first space. The +1 moves past that delimiter, so -1
            // from IndexOf becomes 0, which the next check treats as "whole line is the
            // executable".
            int i = ((commandLine.StartsWith("\"", StringComparison.OrdinalIgnoreCase)) ? commandLine.IndexOf('"', 1) : commandLine.IndexOf(' ')) + 1;
            if (i <= 0)
                i = commandLine.Length;
            // With an unquoted path the slice keeps its trailing space, so TrimEnd removes it; the
            // quotes are stripped from a quoted path.
            executablePath = commandLine.Substring(0, i).Trim('"').TrimEnd(' ');

            while (i < commandLine.Length)
            {
                // skip spaces
                while (i < commandLine.Length && commandLine[i] == ' ')
                    i++;
                if (i >= commandLine.Length) // no more parameters
                    break;
                // A quoted token runs to the next quote, so spaces inside it stay part of one
                // parameter. An unclosed quote falls back to the end of the line.
                int next_param_position = (commandLine[i] == '"') ? commandLine.IndexOf('"', i + 1) : commandLine.IndexOf(' ', i);
                if (next_param_position < 0)
                    next_param_position = commandLine.Length;
                // A lone pair of quotes gives an empty string here, which is an empty parameter.
                string parameter = commandLine.Substring(i, next_param_position - i).Trim('"');
                // With the default sign '\0' no token ever starts an option, so every token is a
                // parameter of the unnamed leading option.
                if (parameter.Length > 0 && parameter[0] == optionSign)
                    options.Add(new CommandLineOption(parameter.TrimStart(optionSign)));
                else
                    options[options.Count - 1].AddParameter(parameter);

                // Skips the closing quote or the space that ended the token; it may step past
                // Length, which ends the loop.
                i = next_param_position + 1;
                // Arguments keeps option tokens as well as parameters, in their original order but
                // without quotes.
                arguments.Add(parameter);
            }

            // The unnamed placeholder option only gathers tokens that come before the first
            // option. It is dropped when it gathered none, so Options then holds only named
            // options.
            if (options[0].ParametersCount == 0)
                options.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Resets this instance. Removes all previously parsed information.
        /// </summary>
        public void Reset()
        {
            commandLine = String.Empty;
            executablePath = String.Empty;
            arguments.Clear();
            options.Clear();
        }

        /// <summary>
        /// Gets the Command line text. This may be whole command line, if Parse has been called or empty string.
        /// </summary>
        /// <value>Command line string.</value>
        public string Text
        {
            get { return commandLine; }
        }

        /// <summary>
        /// Gets the command line first word without options.
        /// </summary>
        /// <value>ExeFileName.</value>
        public string ExecutablePath
        {
            get { return executablePath; }
        }

        /// <summary>
        /// Gets the arguments line in form word1 word2 ... wordn
        /// </summary>
        /// <value>ArgumentLine.</value>
        public string ArgumentLine
        {
            get
            {
                // Tokens are joined with single spaces. An empty token or one that contains spaces
                // gets its quotes back, so it stays one parameter when the line is parsed again.
                StringBuilder sb = new StringBuilder();
                foreach (string s in arguments)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(' ');
                    }
                    sb.Append((s.Length == 0 || s.IndexOf(' ') >= 0) ? "\"" + s + "\"" : s);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the list of arguments.
        /// </summary>
        /// <value>The arguments.</value>
        public IList<string> Arguments
        {
            get { return arguments; }
        }

        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <value>The options.</value>
        public IList<CommandLineOption> Options
        {
            get { return options; }
        }

        // Additional methods

        /// <summary>
        /// Determines whether command line has specified option
        /// </summary>
        /// <param name="optionName">Name of checking option</param>
        /// <returns><c>true</c> if command line has specified option, otherwise <c>false</c></returns>
        public bool HasOption(string optionName)
        {
            foreach(CommandLineOption option in options)
            {
                if(String.Compare(option.Name, optionName, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns list of parameters of specified option if option exists 
        /// otherwise null
        /// </summary>
        /// <param name="optionName">Name of option in command line</param>
        /// <returns>List of parameters of specified option or null</returns>
        public IList<string> GetOptionParameters(string optionName)
        {
            foreach(CommandLineOption option in options)
            {
                // Matching is ordinal and case-insensitive. The first option with the name wins,
                // and its Parameters may be null when it had no parameters.
                if(String.Compare(option.Name, optionName, StringComparison.OrdinalIgnoreCase) == 0)
                    return option.Parameters;
            }
            return null;
        }
    }
}
