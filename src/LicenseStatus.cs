/*
 * Defines four named license states: Valid, Missing, Invalid and Expired.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlPerfMonitor.Core;

public enum LicenseStatus { Valid, Missing, Invalid, Expired }
