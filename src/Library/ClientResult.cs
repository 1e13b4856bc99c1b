using PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Box.Library
{
    /// <summary>
    /// A helper class for returning results
    /// </summary>
    public class ClientResult
    {
        /// <summary>
        /// Gets the status code.
        /// </summary>
        /// <value>
        /// The status code.
        /// </value>
        public StatusCodes StatusCode { get; protected set; }
        /// <summary>
        /// Gets a value indicating whether this <see cref="ClientResult" /> is success.
        /// </summary>
        /// <value>
        ///   <c>true</c> if success; otherwise, <c>false</c>.
        /// </value>
        public bool Success { get => StatusCode == StatusCodes.Success; }
        /// <summary>
        /// Gets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMessage { get; protected set; }

        /// <summary>
        /// Ok and Error leave the other property unset: a success has a null ErrorMessage and a
        /// failure's Success is false from its status code alone.
        /// </summary>
        public static ClientResult Ok()
        {
            return new ClientResult() { StatusCode = StatusCodes.Success };
        }
        
        /// <summary>
        /// Callers test Success rather than StatusCode, so both Error and Unauthorised read as
        /// failures.
        /// </summary>
        public static ClientResult Error(string error_message)
        {
            return new ClientResult() { StatusCode = StatusCodes.Error, ErrorMessage = error_message };
        }

        /// <summary>
        /// Unauthorised is kept apart from Error so callers can tell a sign-in problem from other
        /// failures.
        /// </summary>
        public static ClientResult Unauthorised(string error_message)
        {
            return new ClientResult() { StatusCode = StatusCodes.Unauthorized, ErrorMessage = error_message };
        }
    }

    /// <summary>
    /// A helper class for returning results including a value
    /// </summary>
    /// <typeparam name="T">The return type</typeparam>
    public class ClientResult<T> : ClientResult
    {
        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public T Value { get; private set; }

        /// <summary>
        /// The new static methods hide the base ones, so ClientResult&lt;T&gt;.Error still returns
        /// the generic type and Value stays at its default for T on every non-Ok result.
        /// </summary>
        public new static ClientResult<T> Ok(T value)
        {
            return new ClientResult<T>() { StatusCode = StatusCodes.Success, Value = value };
        }

        public new static ClientResult<T> Error(string error_message)
        {
            return new ClientResult<T>() { StatusCode = StatusCodes.Error, ErrorMessage = error_message };
        }

        public new static ClientResult<T> Unauthorised(string error_message)
        {
            return new ClientResult<T>() { StatusCode = StatusCodes.Unauthorized, ErrorMessage = error_message };
        }
    }
}
