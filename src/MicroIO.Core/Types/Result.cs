namespace MicroIO.Core.Types
{
    /// <summary>
    /// Outcome of a call: Ok, and a Message when it failed.
    /// </summary>
    public class Result
    {
        public bool Ok { get; set; }

        public string Message { get; set; }

        public static Result NewOk()
        {
            return new Result { Ok = true };
        }

        public static Result Error(string message)
        {
            return new Result { Ok = false, Message = message };
        }
    }

    /// <summary>
    /// A Result that also carries the value the call returned.
    /// </summary>
    public class Result<T> : Result
    {
        public T Value { get; set; }
    }
}
