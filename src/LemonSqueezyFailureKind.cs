/*
 * Declares a three-value enum that classes a failure as none, rejected or unavailable.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace VELSANOR;

internal enum LemonSqueezyFailureKind
{
    None,
    Rejected,
    Unavailable
}
