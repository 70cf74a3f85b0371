/*
 * Declares named outcomes for PC enrollment, PC token requests and branch change-code checks; with
 * default numbering, an unset value reads as Enrolled, Issued or Valid.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using pelvelia.Models;

namespace pelvelia.Infrastructure;

internal enum PcEnrollStatus
{
    Enrolled,
    BadRequest,
    RateLimited,
    Unsupported,
    Failed,
}

internal enum PcTokenStatus
{
    Issued,
    Pending,
    Revoked,
    Unknown,
    Unauthorized,
    RateLimited,
    Signature,
    Clock,
    Unsupported,
    Failed,
}

internal enum BranchChangeCodeResult
{
    Valid,
    Pending,
    Invalid,
    TooManyAttempts,
}
