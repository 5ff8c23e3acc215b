/*
 * Exception whose constructor logs the message together with a stack trace captured at
 * construction.
 */
using System;
using System.Diagnostics;

namespace DorbeMex
{
    class OscilloException : SystemException
    {
        public OscilloException(String message) : base(message)
        {
            StackTrace stackTrace = new StackTrace(true);
            string txt = stackTrace.ToString();
            CLogApplication.Write("EXCEPTION : " + message + "\nDetails :\r\n" + txt);
        }
    }
}
