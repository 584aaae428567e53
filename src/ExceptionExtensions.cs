/*
 * Turns an exception into one text line from the top frame of its stack trace (line, column,
 * method, file name) plus its message, laid out by a template taken from StringTable.
 */
using System;
using System.Diagnostics;
using Jayrock.Json;
using WebSocket4Net;
using Jayrock.Json.Conversion;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using JayJSON = Jayrock.Json.Conversion.JsonConvert;
using NewSoft = Newtonsoft.Json.JsonConvert;

public static class ExceptionExtensions
{
    public static string DescribeException(this Exception exception)
    {

        // Passing true asks for file and line data, which needs debug symbols; without them line
        // and column come back as 0.
        StackTrace stackTrace = new StackTrace(exception, true);
        StackFrame frame = stackTrace.GetFrame(0);
        // The template picks these by position, with the line break at index 3.
        string message = string.Format(StringTable.ye(-473083674), new object[]
        {
        frame.GetFileLineNumber(),
        frame.GetFileColumnNumber(),
        frame.GetMethod(),
        Environment.NewLine,
        frame.GetFileName(),
        exception.Message
        });
        return message;
    }

}
