/*
 * Logging contract with debug, info, warning and error levels, plus an error overload that also
 * takes an exception.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal interface IBossLogger
{
    void Debug(string message);
    void Info(string message);
    void Warning(string message);
    void Error(string message);
    void Error(Exception exception, string message);
}
