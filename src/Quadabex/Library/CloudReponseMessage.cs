using System;

namespace Quadabex.Library
{
    /// <summary>
    /// The outcome of a cloud call: Success with Message, or Error with ErrorMessage and the
    /// exception.
    /// </summary>
    public class CloudReponseMessage
    {
        public bool Success { get; set; }

        public bool Error { get; set; }

        public string Message { get; set; }

        public string ErrorMessage { get; set; }

        public Exception ErrorInformation { get; set; }
    }
}
