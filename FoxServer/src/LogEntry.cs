/*
 * Holds one record of the request logging and renders it as text in two ways: one space-joined
 * line of the main fields, or one "Name: value" line for each property that has a value, with the
 * headers flattened onto a single line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace FoxServer
{
    /// <summary>
    /// One line of the logging middleware's files. Fields left null are not written.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class LogEntry
    {
        public string? CorrelationId { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string Type { get; set; }
        public LogLevel Level { get; set; }
        public string? Method { get; set; }
        public string? Path { get; set; }
        public string? ClientIP { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public int? StatusCode { get; set; }
        public string? Message { get; set; }
        public string? StackTrace { get; set; }
        public long? Duration { get; set; }
        public bool? IsAuthenticated { get; set; }
        public string? Protocol { get; set; }
        public string? UserAgent { get; set; }
        public long? ContentLength { get; set; }
        public string? ContentType { get; set; }
        public string? Footer { get; set; }

        /// <summary>
        /// Fields keep this fixed order, and null or empty parts are dropped, so no double spaces
        /// appear. For example, Method GET, Path /x, StatusCode 200 and Duration 12 add "GET /x 200
        /// 12ms" after the timestamp, level and type. The timestamp has milliseconds but no offset.
        /// </summary>
        public string ToSimpleString()
        {
            var parts = new List<object?> { Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"), $"[{Level}]", Type, CorrelationId,
                Method, Path, StatusCode, Duration.HasValue ? $"{Duration}ms" : null, Message, Footer };
            return string.Join(" ", parts.Where(p => p != null && p.ToString() != ""));
        }

        public string ToDetailedString()
        {
            var lines = new List<string>();
            // Reflection walks every public property, so a property added to the class appears
            // here with no further change. Timestamp and Level are value types, so they are never
            // null and always print.
            foreach (PropertyInfo property in typeof(LogEntry).GetProperties())
            {
                object? value = property.GetValue(this);
                if (value is Dictionary<string, string> headers)
                {
                    // Headers {A: 1, B: 2} become "A=1; B=2". An empty dictionary gives "", which
                    // is not null, so a bare "Headers: " line still appears.
                    value = string.Join("; ", headers.Select(h => $"{h.Key}={h.Value}"));
                }
                if (value != null)
                {
                    lines.Add($"{property.Name}: {value}");
                }
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}
