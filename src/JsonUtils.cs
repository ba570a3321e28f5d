/*
 * Extension helpers that move values between plain objects, JToken trees and JSON text using
 * Newtonsoft.Json, and log failures to the Unity console. ToJson and ToExceptionJson catch
 * serializer errors and still return a string. ToDeSerialize logs the error and then rethrows it.
 * Cast chains ToJson into DeserializeObject, so it converts one shape into another by a JSON round
 * trip.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Formatting = Newtonsoft.Json.Formatting;

public static class JsonUtils {
    /// <summary>
    /// A non-null obj must already be a JToken, because the cast fails for any other type. A null
    /// obj returns default(T) without creating a serializer.
    /// </summary>
    public static T ToObject<T>(this object obj) {
        if (obj == null) return default(T);

        JsonSerializer serializer = new JsonSerializer();
        return (T)serializer.Deserialize(new JTokenReader((JToken)obj), typeof(T));
    }

    /// <summary>
    /// Null members are left out and reference cycles are skipped rather than thrown. An empty
    /// string therefore means either a null input or a caught failure, and caller only labels the
    /// log line.
    /// </summary>
    public static string ToJson(this object z, string caller = "unknown", Formatting f = Formatting.None) {
        try {
            if (z == null) return string.Empty;
            return JsonConvert.SerializeObject(z, f, new JsonSerializerSettings() {
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });
        } catch (Exception ex) {
            Debug.Log("ToDeserialize error: " + Environment.StackTrace + ",Caller Method: " + caller + " ex: " + ex.Message);
        }

        return "";
    }

    public static string ToExceptionJson(this Exception z, Formatting f = Formatting.None) {
        try {
            if (z == null) return string.Empty;
            return JsonConvert.SerializeObject(z, f, new JsonSerializerSettings() {
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });
        } catch (Exception ex) {
            Debug.Log(ex.Message);
            // If the exception object itself cannot be serialized, a hand-built summary of its
            // message, stack, source and inner exception is returned instead of JSON.
            return "Message: " + z.Message + " StackTrace: " + z.StackTrace + " Source: " + z.Source + " InnerException.Message: " + z.InnerException?.Message + " InnerException.Message: " + z.InnerException?.StackTrace;
        }
    }

    /// <summary>
    /// Serializes with ToJson's settings and then parses the result as T, so only data that
    /// survives JSON serialization is carried over.
    /// </summary>
    public static T Cast<T>(this object s) {
        return JsonConvert.DeserializeObject<T>(s.ToJson());
    }

    /// <summary>
    /// Null or empty text yields default(T). Malformed JSON is logged together with the offending
    /// text and then rethrown to the caller.
    /// </summary>
    public static T ToDeSerialize<T>(this string s) {
        try {
            return string.IsNullOrEmpty(s) ? default(T) : JsonConvert.DeserializeObject<T>(s);
        } catch (Exception x) {
            Debug.Log("ToDeserialize error: " + x.Message + "," + x.StackTrace + "," + s + "s");
            throw;
        }
    }
}
