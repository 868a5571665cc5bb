// Stand-in for Unity's Debug and logging (UnityEngine): messages go to standard output, rich-text tags stripped, and to Application.logMessageReceived.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static readonly Regex Tags = new Regex(@"</?(color|b|i|size|material|quad|u|s|sup|sub|mark|align|alpha|font|voffset|cspace|line-height|indent|margin|noparse|nobr|lowercase|uppercase|smallcaps|rotate|sprite|link|style|width|pos|space)(=[^>]*)?>", RegexOptions.IgnoreCase);
        /// <summary>Stand-in switch: when false nothing is written to standard output (the event still fires).</summary>
        public static bool WriteToConsole = true;

        internal static void Write(LogType type, object message, string stack = "")
        {
            string text = message is string s ? s : message?.ToString() ?? "Null";
            if (WriteToConsole)
            {
                string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : type == LogType.Exception ? "[Exception] " : "[Error] ";
                Console.Out.WriteLine(prefix + Tags.Replace(text, ""));
                if (type == LogType.Exception && !string.IsNullOrEmpty(stack)) Console.Out.WriteLine(stack);
            }
            Application.RaiseLog(text, stack, type);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context is ignored, here and in the other overloads that take one. Unity uses it to
        /// highlight that object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        /// <summary>
        /// All four draw methods do nothing here. Unity draws these lines in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        /// <summary>
        /// This does nothing here. In Unity it pauses the Editor.
        /// </summary>
        public static void Break() { }
    }
}
