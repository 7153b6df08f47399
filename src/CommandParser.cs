using System.Globalization;
using System.Linq;
using System.Text;

namespace RAYLASE.SPICE3Apps.EndlessMotf
{
    /// <summary>
    /// Splits an ASCII request on single spaces. The first token is the command and the remaining
    /// tokens are its arguments, checked against the command's specifier string. The getters below
    /// parse again with the invariant culture, so they read the same values that Validate accepted.
    /// </summary>
    public class CommandParser
    {
        /// <summary>
        /// Commands are given by two values:
        /// 1. first <c><see langword="string"/></c>: The name of the <c>command</c>
        /// 2. second <c><see langword="string"/></c>: A set of specifiers that indicates the kind of arguments that the <c>command</c> required to execute properly
        ///    The i<sup>th</sup> specifier is indicates the type of the i<sup>th</sup> argument. The following specifiers are supported:
        ///    <list type="bullet">
        ///    <item>
        ///     <description>
        ///     <c>'i'</c>: <c><see cref="System.Int32"/></c>
        ///     </description>
        ///    </item>
        ///    <item>
        ///     <description>
        ///     <c>'f'</c>: <c><see cref="System.Single"/></c>
        ///     </description>
        ///    </item>
        ///    <item>
        ///     <description>
        ///     <c>'d'</c>: <c><see cref="System.Double"/></c>
        ///     </description>
        ///    </item>
        ///    <item>
        ///     <description>
        ///     <c>'s'</c>: <c><see cref="string"/></c>
        ///     </description>
        ///    </item>
        ///    </list>
        ///    These specifiers can be combined arbitray.
        /// </summary>
        private readonly (string, string)[] _commandDictionary;
        /// <summary>
        /// Element 0 is the command and argument i is at index i + 1. Only the command token is
        /// trimmed and lower-cased; arguments keep their case and surrounding characters.
        /// </summary>
        private string[] _tokens;

        public string Command { get; private set; }

        /// <param name="commandDictionary">
        /// Commands are given by two values:
        /// 1. first <c><see langword="string"/></c>: The name of the <c>command</c>
        /// 2. second <c><see langword="string"/></c>: A set of specifiers that indicates the kind of arguments that the <c>command</c> required to execute properly
        ///    The i<sup>th</sup> specifier is indicates the type of the i<sup>th</sup> argument. The following specifiers are supported:
        ///    <list type="bullet">
        ///    <item>
        ///     <description>
        ///     <c>'i'</c>: <c><see cref="System.Int32"/></c>
        ///     </description>
        ///    </item>
        ///    <item>
        ///     <description>
        ///     <c>'f'</c>: <c><see cref="System.Single"/></c>
        ///     </description>
        ///    </item>
        ///    <item>
        ///     <description>
        ///     <c>'d'</c>: <c><see cref="System.Double"/></c>
        ///     </description>
        ///    </item>
        ///    <item>
        ///     <description>
        ///     <c>'s'</c>: <c><see cref="string"/></c>
        ///     </description>
        ///    </item>
        ///    </list>
        ///    These specifiers can be combined arbitray.
        /// </param>
        public CommandParser((string, string)[] commandDictionary)
        {
            _commandDictionary = commandDictionary;
        }

        private void ValidateCommand()
        {
            if (_tokens.Length == 0)
            {
                throw new System.FormatException("Empty buffer: Nothing to parse");
            }

            if (string.IsNullOrWhiteSpace(_tokens[0]))
            {
                throw new System.FormatException("Invalid command");
            }

            // Command is compared after trimming and lower-casing, so only lower-case names in the
            // dictionary can ever match.
            if (!_commandDictionary.Any((n) => n.Item1 == Command))
            {
                throw new System.FormatException($"Unknown command: '{_tokens[0]}'");
            }
        }

        private void ValidateArguments(string argumentTypes)
        {
            if (_tokens.Length == 0)
            {
                throw new System.FormatException("Empty buffer: Nothing to parse");
            }
            if (string.IsNullOrWhiteSpace(_tokens[0]))
            {
                throw new System.FormatException("Invalid command");
            }

            // Extra tokens beyond the specifiers are accepted and ignored; only too few are
            // rejected.
            int argumentCount = _tokens.Length - 1;
            int expectedCount = argumentTypes.Length;
            if (argumentCount < expectedCount)
            {
                throw new System.FormatException($"Not enough arguments: Execpted {expectedCount} but only {argumentCount} arguments could be parsed");
            }

            int argumentIndex = 0;
            foreach (char argumentType in argumentTypes)
            {
                // Incremented before use so that token 1 is the first argument. The error message
                // reports argumentIndex - 1, the same zero-based index the getters take.
                argumentIndex++;
                bool parsed = argumentType switch
                {
                    'i' => int.TryParse(_tokens[argumentIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
                    'f' => float.TryParse(_tokens[argumentIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out _),
                    'd' => double.TryParse(_tokens[argumentIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out _),
                    's' => true, // strings are fine as they are. No format checking is required
                    _ => throw new System.FormatException($"Software booboo: Unknown argument specifier: '{argumentType}'"),
                };

                if (!parsed)
                {
                    throw new System.FormatException($"Argument {argumentIndex - 1} cannot be parsed as type '{argumentType}'");
                }
            }
        }

        /// <exception cref="System.FormatException">
        /// Thrown if the command and its arguments could not be parsed.
        /// </exception>
        public void Validate()
        {
            ValidateCommand();
            // Only reached after ValidateCommand proved a match exists. If a name appears twice,
            // the first entry's specifiers are used.
            string argumentTypes = _commandDictionary.First((n) => n.Item1 == Command).Item2;
            ValidateArguments(argumentTypes);
        }

        public void Parse(byte[] buffer, int bytesReceived)
        {
            var rawRequest = Encoding.ASCII.GetString(buffer, 0, bytesReceived);
            // Consecutive spaces produce empty tokens, which count as arguments. An empty token
            // passes 's' but fails 'i', 'f' and 'd'.
            _tokens = rawRequest.Split(' ');
            Command = _tokens.Length > 0 ? _tokens[0].Trim().ToLower() : null;

            Validate();
        }

        /// <summary>
        /// index is zero-based over the arguments; the + 1 skips the command token.
        /// </summary>
        public int GetIntegerAt(int index) => int.Parse(_tokens[index + 1], CultureInfo.InvariantCulture);
        public float GetFloatAt(int index) => float.Parse(_tokens[index + 1], CultureInfo.InvariantCulture);
        public double GetDoubleAt(int index) => double.Parse(_tokens[index + 1], CultureInfo.InvariantCulture);
        public string GetStringAt(int index) => _tokens[index + 1];
    }
}
