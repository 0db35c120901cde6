/*
 * Exception that carries a status and code alongside its message; the worker passes both through
 * to its error responses.
 */
using System;

namespace EImza.Models;

public class SigningException : Exception
{
    public int Status { get; }
    public string Code { get; }

    public SigningException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }
}
