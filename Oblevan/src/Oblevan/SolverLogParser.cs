/*
 * Parses solver log lines of the form "TYPE_N: message" into entries carrying a message type, a
 * one-digit verbosity level and the trimmed message. Two builders collect entries from a file or
 * from a list of lines, dropping blank lines and entries with an Unknown type or an empty message.
 * The list version also drops entries above the verbosity allowed for the build. FilterParsedLog
 * narrows a result by type, and GetSolverStatus reads a stream to its end to find the latest
 * status message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Oblevan
{
    public struct ParsedLogEntry
    {
        public MessageType MessageType { get; set; }
        public VerbosityLevel VerbosityLevel { get; set; }
        public string Message { get; set; }
    }

    public class SolverLogParser 
    {
        /// <summary>
        /// Unlike the list overload, this one keeps entries of every verbosity level.
        /// </summary>
        public static List<ParsedLogEntry> CreateParsedLog(string logFilePath)
        {
            List<ParsedLogEntry> parsedLog = new List<ParsedLogEntry>();

            using (StreamReader sr = new StreamReader(logFilePath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Length == 0)
                        continue;

                    ParsedLogEntry entry = ParseEntry(line);

                    // Also drops lines with nothing after the colon, since their trimmed message
                    // is empty.
                    if (entry.MessageType == MessageType.Unknown || entry.Message.Length == 0)
                        continue;

                    parsedLog.Add(entry);
                }
            }

            return parsedLog;
        }

        public static List<ParsedLogEntry> CreateParsedLog(List<string> logLines)
        {
            List<ParsedLogEntry> parsedLog = new List<ParsedLogEntry>();

            // Internal builds keep levels up to Level4 and others only up to Level1; the
            // comparison uses the enum's underlying numbers.
            VerbosityLevel allowedVerbosity = ProductManager.isInternalBuild ? VerbosityLevel.Level4 : VerbosityLevel.Level1;

            foreach (string line in logLines)
            {
                if (line.Length == 0)
                    continue;

                ParsedLogEntry entry = ParseEntry(line);

                if (entry.MessageType == MessageType.Unknown || entry.Message.Length == 0 || entry.VerbosityLevel > allowedVerbosity)
                {
                    continue;
                }

                parsedLog.Add(entry);
            }

            return parsedLog;
        }

        /// <summary>
        /// Returns a new list in the input order and leaves the input unchanged.
        /// </summary>
        public static List<ParsedLogEntry> FilterParsedLog(List<ParsedLogEntry> parsedLog, List<MessageType> allowedTypes)
        {
            List<ParsedLogEntry> filteredParsedLog = new List<ParsedLogEntry>();

            foreach (ParsedLogEntry entry in parsedLog)
            {
                if (allowedTypes.Contains(entry.MessageType))
                {
                    filteredParsedLog.Add(entry);
                }
            }

            return filteredParsedLog;
        }

        static ParsedLogEntry ParseEntry(string line)
        {
            ParsedLogEntry result = new ParsedLogEntry();

            // A line without a colon returns an entry with the default type and level and a null
            // message.
            if (!line.Contains(":"))
            {
                return result;
            }

            string type = line.Substring(0, line.IndexOf(':'));
            if (type == null)
            {
                Debug.LogError("Solver log line entry MessageType parsing failed.");
                return result;
            }
            // Types are matched as prefixes, so "ERROR" and "ERR_2" both become Error. An
            // unmatched prefix keeps the default type and only logs a warning.
            if (type.StartsWith("ERR"))
            {
                result.MessageType = MessageType.Error;
            }
            else if (type.StartsWith("INFO"))
            {
                result.MessageType = MessageType.Information;
            }
            else if (type.StartsWith("STAT"))
            {
                result.MessageType = MessageType.Status;
            }
            else if (type.StartsWith("WARN"))
            {
                result.MessageType = MessageType.Warning;
            }
            else if (type.StartsWith("DEBUG"))
            {
                result.MessageType = MessageType.Debug;
            }
            else
            {
                Debug.LogWarning("Solver log line entry did not match any known message type");
            }

            // We have a number after an underscore in the MessageType start
            int underscoreIndex = type.IndexOf('_');
            // Only the single digit right after the first underscore is read: "WARN_3" gives level
            // 3 and "INFO_12" gives level 1. A type without such a digit keeps the default level.
            if (underscoreIndex != -1 && underscoreIndex + 1 < type.Length && char.IsDigit(type[underscoreIndex + 1]))
            {
                string verbosityLevel = type.Substring(underscoreIndex + 1, 1);
                result.VerbosityLevel = (VerbosityLevel)Convert.ToInt32(verbosityLevel);
            }
            

            // Everything after the first colon is the message, so later colons stay in it: "STAT:
            // step 2: meshing" gives "step 2: meshing".
            string message = line.Substring(line.IndexOf(':') + 1).Trim();
            if (message == null)
            {
                Debug.LogError("Solver log line entry Message parsing failed.");
                return result;
            }
            result.Message = message;

            return result;
        }

        /// <summary>
        /// Reads all lines in the reader and returns the last status message.
        /// </summary>
        public static string GetSolverStatus(StreamReader reader)
        {
            ParsedLogEntry entry = new ParsedLogEntry();
            string line;
            string latestStatusMessage = string.Empty;

            // Reads the reader to its end and leaves it there. The last Status entry wins, and the
            // result is an empty string when there is none.
            while (!reader.EndOfStream)
            {
                line = reader.ReadLine();

                if (line.Length <= 0)
                    continue;

                entry = ParseEntry(line);
                if (entry.MessageType == MessageType.Status)
                {
                    latestStatusMessage = entry.Message;
                }
            }

            return latestStatusMessage;
        }
    }
}
