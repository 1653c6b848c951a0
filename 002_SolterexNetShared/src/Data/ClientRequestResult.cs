/*
 * Pairs a value of any type T with a success flag and a message, and is marked serializable.
 */
using System;

namespace Solterex.Net.Shared.Data
{
    [Serializable]
    public class ClientRequestResult<T>
    {      
        public T Data { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public ClientRequestResult(T data, bool success, string message)
        {
            Data = data;
            Success = success;
            Message = message;
        }

        /// <summary>
        /// Leaves Data at T's default, Success false and Message null.
        /// </summary>
        public ClientRequestResult()
        { }
    }
}
