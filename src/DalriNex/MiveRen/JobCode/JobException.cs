/*
 * Application exception that carries a TypeError category. It can also carry a dictionary built
 * from the public properties of any object passed as returnData; ReturnData stays null when none
 * is given.
 */
using System.Collections;
using System.Data;
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode;

// les types d'erreurs possible
public class JobException : Exception
{
    /// <summary>
    /// Values are explicit integers from 0 to 8, so each category maps to a fixed number.
    /// </summary>
    public enum TypeError
    {
        UNKNOWN = 0,
        INTERNAL_ERROR = 1,
        RESSOURCE_NOT_FOUND = 2,
        CONFLICT = 3,
        MODEL_ERROR = 4,
        ACCESS_DENIED = 5,
        CONFIG_ERROR = 6,
        AUTH_ERROR = 7,
        PERMISSION_ISSUE = 8,
    }

    private TypeError _type;
    /// <summary>
    /// Type de l'erreur
    /// </summary>
    public TypeError Type { get => _type; }

    private Dictionary<string, object> _returnData;
    public Dictionary<string, object> ReturnData { get => _returnData; }

    public JobException(string message, TypeError type = TypeError.UNKNOWN, object returnData = null, Exception innerEx = null) : base(message, innerEx)
    {
        _type = type;
        if (returnData != null)
        {
            // Reflection copies each public property, so new { Id = 5, Name = "x" } becomes {
            // "Id": 5, "Name": "x" }.
            _returnData = returnData.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(returnData));
        }
    }

    /// <summary>
    /// Joins the errors with newlines, so ["a", "b"] gives the message "a\nb".
    /// </summary>
    public JobException(IEnumerable<string> errors, TypeError type = TypeError.UNKNOWN, object returnData = null, Exception innerEx = null) : base(String.Join('\n', errors), innerEx)
    {
        _type = type;
        if (returnData != null)
        {
            _returnData = returnData.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(returnData));
        }
    }
}
