/*
 * Wraps either a value or an exception; IsSuccess is true whenever Error is null.
 */
using System;

namespace EImza.Models;

public class Result<T>
{
    public T Data { get; set; }
    public Exception Error { get; set; }
    public bool IsSuccess => Error == null;

    public static Result<T> Success(T data) => new() { Data = data };
    public static Result<T> Fail(Exception error) => new() { Error = error };
}
