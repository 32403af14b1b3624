/*
 * Defines a dialled-number value made of digits ('+' or 0 to 9) that is parsed from text, compared
 * digit by digit, and caches its text and hash. Helpers read phone-system parameters: if a lookup
 * throws, the error is logged and a default is used. The helpers also build SIP name-addr strings
 * from those parameters. Prompt_Info holds one of three things for playback: a Number, a count, or
 * a string that may be a file name. Implicit conversions create it from any of these.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace _BRIVOLIA.QueueManager.Misc;

internal struct Number : IEnumerable<Digit>
{
    /// <summary>
    /// A default Number has a null list, and enumerating it yields nothing. So it behaves as an
    /// empty number and equals new Number().
    /// </summary>
    public IEnumerator<Digit> GetEnumerator() => (digits ?? Enumerable.Empty<Digit>()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private readonly List<Digit> digits;
    /// <summary>
    /// Filled by the first ToString and reused after that. The digit list is private and never
    /// changed after construction, so the cached text stays valid.
    /// </summary>
    private string? to_string;


    public Number(params Digit[] digits)
    {
        this.digits = new List<Digit>(digits);
    }

    /// <summary>
    /// Used by TryParse; it copies the parsed digits into a new list.
    /// </summary>
    private Number(IEnumerable<Digit> digits)
    {
        this.digits = [.. digits];
    }

    /// <summary>
    /// Walks both sequences in step and stops at the first differing digit. "12" against "123"
    /// fails at the end, because theirs still has the 3.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not Number other)
            return false;

        using var mine = GetEnumerator();
        using var theirs = other.GetEnumerator();

        while (mine.MoveNext())
        {
            if (!theirs.MoveNext())
                return false;

            if (!mine.Current.Equals(theirs.Current))
                return false;
        }

        return !theirs.MoveNext();
    }

    public override string ToString()
    {
        if (to_string != null)
            return to_string;

        string str = "";
        foreach (var d in this)
            str += d.ToString();

        to_string = str;

        return str;
    }

    /// <summary>
    /// Fails on null or empty input, or on any character FromChar rejects, and leaves num as
    /// default. "+4412" parses; "44-12" fails at '-'. '+' is accepted in any position.
    /// </summary>
    public static bool TryParse(string str, out Number num)
    {
        num = default;

        if (string.IsNullOrEmpty(str))
            return false;

        List<Digit> digits = new(str.Length);

        foreach (char c in str)
        {
            var d = Digit.FromChar(c);
            if (d == null)
                return false;

            digits.Add(d.Value);
        }

        num = new(digits);

        return true;
    }

    private int? hash_code;

    public static bool operator ==(Number left, Number right) => left.Equals(right);

    public static bool operator !=(Number left, Number right) => !left.Equals(right);

    /// <summary>
    /// Seeded from the type's hash; each digit's char code is added and the sum multiplied by 31.
    /// For "12" with seed h: ((h+49)*31+50)*31. The result is cached in hash_code.
    /// </summary>
    public override int GetHashCode()
    {
        if (hash_code.HasValue)
            return hash_code.Value;

        int hash = typeof(Number).GetHashCode();
        foreach (var d in this)
        {
            hash += d.GetHashCode();
            hash *= 31;
        }

        hash_code = hash;

        return hash;
    }
}

internal struct Digit
{
    /// <summary>
    /// Only '+' and the ASCII digits give a Digit; everything else gives null.
    /// </summary>
    public static Digit? FromChar(char c)
        => c switch
        {
            '+' => new(c),
            >= '0' and <= '9' => new(c),
            _ => null
        };

    /// <summary>
    /// '+' gives "PLUS"; a digit such as '7' gives "NUM_7".
    /// </summary>
    public string ToPrompt()
    {
        if (_value is '+')
            return "PLUS";

        return $"NUM_{_value}";
    }

    private readonly char _value;

    public char Value => _value;

    public Digit(char value)
    {
        this._value = value;
    }

    public override string ToString() => _value.ToString();

    /// <summary>
    /// The hash is the character code, so '0' hashes to 48.
    /// </summary>
    public override int GetHashCode() => _value;

    public override bool Equals(object? obj) => obj is Digit d && d._value == _value;
}

public static class Helpers
{
    /// <summary>
    /// Returns "&lt;null&gt;" for a null sequence; otherwise the items are joined and bracketed,
    /// e.g. "[1, 2]".
    /// </summary>
    public static string Print<T>(this IEnumerable<T>? list, string delim = ", ") => list == null ? "<null>" : "[" + string.Join(delim, list) + "]";

    public static string MakeSipUri(ILogger logger, string number, params string[] args)
    {
        string extip = "127.0.0.1";
        string port = GetGlobalParameter(logger, "SIPPORT", "5060");
        string str_args = string.Join(";", args);
        return $"<sip:{number}@{extip}:{port};{str_args}>";
    }

    public static string MakeNameAddr(ILogger logger, string qname, string caller_id, string caller_name, params string[] uri_params)
    {
        qname = TrimDQoutes(qname);
        caller_name = TrimDQoutes(caller_name);
        string? val = null;
        try
        {
            val = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("APPENDCIDQUEUE");
        }
        catch (Exception ex)
        {
            logger.Exception("MakeNameAddr(APPENDCIDQUEUE)", ex);
        }

        // A missing APPENDCIDQUEUE, a value of "0" or a failed lookup gives just the quoted caller
        // name.
        if (val == null || val == "0")
        {
            return "\"" + caller_name + "\" " + MakeSipUri(logger, caller_id, uri_params);
        }
        else
        {
            string? prependName = null;
            try
            {
                prependName = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("PREPENDNAMETOCID");
            }
            catch (Exception ex)
            {
                logger.Exception("MakeNameAddr(PREPENDNAMETOCID)", ex);
            }

            // The queue name is added to the display name: with PREPENDNAMETOCID missing or "0",
            // queue "Sales" and caller "Bob" give "Bob:Sales"; otherwise they give "Sales:Bob".
            if (prependName == null || prependName == "0")
            {
                return (string.Format("\"{1}:{0}\" ", qname, caller_name) + MakeSipUri(logger, caller_id, uri_params));
            }
            else
            {
                return string.Format("\"{0}:{1}\" ", qname, caller_name) + MakeSipUri(logger, caller_id, uri_params);
            }
        }
    }

    /// <summary>
    /// Strips spaces, double quotes and tabs from both ends only; quotes inside the text stay.
    /// </summary>
    private static string TrimDQoutes(string str) => str.Trim([' ', '"', '\t']);

    public static string GetGlobalParameter(ILogger logger, string param_name, string default_value)
    {
        string? str = null;

        try
        {
            str = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue(param_name);
        }
        catch (Exception e)
        {
            logger.Exception($"GetGlobalParameter({param_name})", e);
        }

        // A null or empty value falls back to the default, as does a failed lookup.
        if (string.IsNullOrEmpty(str))
            return default_value;

        return str;
    }

    public static int GetGlobalParameter(ILogger logger, string param_name, int default_value)
    {
        string? str = null;

        try
        {
            str = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue(param_name);
        }
        catch (Exception e)
        {
            logger.Exception($"GetGlobalParameter({param_name})", e);
        }

        // Empty or non-numeric text also falls back to the default, because int.TryParse fails on
        // it.
        if (str == null)
            return default_value;

        if (!int.TryParse(str, out int val))
            return default_value;

        return val;
    }
}

/// <summary>
/// The constructor used decides the flags. The one-argument string form leaves all flags false.
/// Is_File is set only through the two-argument form.
/// </summary>
[System.Diagnostics.DebuggerStepThrough]
internal struct Prompt_Info
{
    private readonly Number m_number;
    private readonly int m_qty;
    private readonly string? m_str;
    private readonly bool m_is_number;
    private readonly bool m_is_qty;
    private readonly bool m_is_file;

    public Prompt_Info(Number number)
    {
        m_number = number;
        m_is_number = true;
    }

    public Prompt_Info(int qty)
    {
        m_qty = qty;
        m_is_qty = true;
    }

    public Prompt_Info(string str)
    {
        m_str = str;
    }

    public Prompt_Info(string str, bool is_file)
    {
        m_str = str;
        this.m_is_file = is_file;
    }

    public static implicit operator Prompt_Info(string str) => new(str);
    public static implicit operator Prompt_Info(int qty) => new(qty);
    public static implicit operator Prompt_Info(Number number) => new(number);

    public Number Number => m_number;
    public int Qty => m_qty;
    public string? String => m_str;
    public bool Is_File => m_is_file;
    public bool Is_Number => m_is_number;
    public bool Is_Qty => m_is_qty;

    /// <summary>
    /// A count prompt returns null here, because it has no string.
    /// </summary>
    public override string? ToString()
    {
        if (m_is_number)
            return m_number.ToString();
        else
            return m_str;
    }

    /// <summary>
    /// Equality uses only the number, the string and the number flag.
    /// </summary>
    public bool Equals(Prompt_Info other) { return m_number == other.m_number && m_str == other.m_str && m_is_number == other.m_is_number; }

    public override bool Equals(object? obj) => obj is Prompt_Info pi && Equals(pi);

    public static bool operator ==(Prompt_Info left, Prompt_Info right) { return left.Equals(right); }

    public static bool operator !=(Prompt_Info left, Prompt_Info right) { return !left.Equals(right); }

    /// <summary>
    /// Starts at 23*31 and adds the number's hash. If there is a string, it multiplies by 31 and
    /// adds the string's hash. It then multiplies by 31 once more and adds the number flag's hash.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 23;
        hash *= 31;
        int fieldHash = m_number.GetHashCode();
        hash += fieldHash;
        if (m_str != null)
        {
            hash *= 31;
            fieldHash = m_str.GetHashCode();
            hash += fieldHash;
        }
        hash *= 31;
        fieldHash = m_is_number.GetHashCode();
        hash += fieldHash;
        return hash;
    }
}
