/*
 * Defines a result object, built through static factories, that carries either an error message or
 * a success payload, plus an enum of DPI types. A success holds a text result or a bot or client
 * message.
 */
using System;

namespace Telegram
{
    public enum DpiType
    {
        Effective = 0,
        Angular = 1,
        Raw = 2,
    }


    public class TLResult
    {
        public bool IsError { get; set; } = false;
        public string ErrorMessage { get; set; } = "";

        public string Result { get; set; } = "";
        public string Result2 { get; set; } = "";
        public object RawResult { get; set; } = null;

        /// <summary>
        /// These are private and set only by the matching Success factory, so at most one of them
        /// is filled; Message returns whichever is set and checks the bot message first.
        /// </summary>
        private BotMessage botMessage { get; set; } = null;
        private ClientMessage clientMessage { get; set; } = null;
        public object Message
        {
            get
            {
                if (botMessage != null)
                    return botMessage;
                else if (clientMessage != null)
                    return clientMessage;
                else
                    return null;
            }
        }

        public static TLResult Error(string message)
        {
            return new TLResult { IsError = true, ErrorMessage = message };
        }

        public static TLResult InternalError(string message)
        {
            // Works like Error, with a fixed prefix placed before the message.
            return new TLResult { IsError = true, ErrorMessage = "ERRORCONST_INTERNALBLOCKERROR: " + message };
        }

        public static TLResult Error(Exception ex)
        {
            // Uses only the outer exception's message, unlike the GetMessage extension, which
            // prefers the inner one.
            return new TLResult { IsError = true, ErrorMessage = ex.Message };
        }

        public static TLResult Success()
        {
            return new TLResult { };
        }

        public static TLResult Success(BotMessage message)
        {
            return new TLResult { botMessage = message };
        }
        public static TLResult Success(ClientMessage message)
        {
            return new TLResult { clientMessage = message };
        }

        public static TLResult Success(string message)
        {
            return new TLResult { Result = message };
        }

        /// <summary>
        /// Numbers and booleans are stored as text, so 42 becomes "42" and true becomes "True".
        /// </summary>
        public static TLResult Success(int value)
        {
            return new TLResult { Result = $"{value}" };
        }

        public static TLResult Success(bool r)
        {
            return new TLResult { Result = $"{r}" };
        }

        /// <summary>
        /// Errors print with an "ERROR: " prefix. Successes print only Result, so a success that
        /// carries only a message prints as empty.
        /// </summary>
        public override string ToString()
        {
            if (IsError)
                return $"ERROR: {ErrorMessage}";
            else
                return Result;
        }
    }
}
