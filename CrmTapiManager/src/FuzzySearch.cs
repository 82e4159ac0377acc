/*
 * Parses a script of replace, search and onresult instructions, separated by semicolons or line
 * breaks, into a step list and runs those steps against a sorted table of phone-number keys,
 * collecting the item lists of matching keys. Init fills InstrList from Algo. StartFuzzySearch
 * walks InstrList in order: Replace rewrites a working copy of the number, Search appends matches
 * to a shared hit list, and Onresult decides whether to stop. The working number, original number,
 * hit limit and hit list are fields shared by these steps during one run. Only the three-argument
 * constructor calls Init, so otherwise InstrList stays empty unless a caller fills it, and a run
 * then returns an empty list.
 */
using Torvarix.SysTools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static CrmTapiManager.TapiClientManager;

namespace CrmTapiManager
{
    /// <summary>
    /// Run state is kept in instance fields, and StartFuzzySearch overwrites it at the start of
    /// each call, so concurrent calls on one instance share the same fields.
    /// </summary>
    public class FuzzySearch
    {
        #region fields

        /// <summary>
        /// Logger built in every constructor; WriteLog routes every message through it and adds the
        /// tapiline prefix.
        /// </summary>
        private SysLog _tapiLog;
        /// <summary>
        /// Object handed to SysLog as its first argument; only the constructors that take it set
        /// it, and the parameterless one passes a fresh object instead.
        /// </summary>
        private object _eventLogLogging;

        #endregion


        #region Properties

        /// <summary>
        /// Steps produced by Init and executed in list order by StartFuzzySearch; it is public, so
        /// it can also be filled or changed directly, and Init clears it before parsing.
        /// </summary>
        public List<Instruction> InstrList;
        #endregion


        /// <summary>
        /// Instruction names accepted in the script; Init compares the text before '(' against
        /// these exact lowercase words.
        /// </summary>
        public enum Keywords
        {
            replace,
            search,
            onresult
        }


        /// <summary>
        /// One parsed script step; being a struct, the loop in StartFuzzySearch works on copies of
        /// the list entries.
        /// </summary>
        public struct Instruction
        {
            /// <summary>
            /// Selects which of Replace, Search or Onresult StartFuzzySearch calls for this step.
            /// </summary>
            public Keywords Key;
            /// <summary>
            /// For replace, the regular expression pattern; for search, one of contains, startwith,
            /// endwith or equal; for onresult, Init accepts only break.
            /// </summary>
            public string Param1;
            /// <summary>
            /// Replacement text for replace, limited by Init to digits or empty; empty for the
            /// other keywords.
            /// </summary>
            public string Param2;
        }

        /// <summary>
        /// Working copy of the number that replace steps rewrite and search steps look up; Onresult
        /// resets it to _number when no hits exist yet.
        /// </summary>
        private string _tmpNumber;
        /// <summary>
        /// Hit limit; the initial 5 is replaced by the anzahl argument at every StartFuzzySearch
        /// call, and zero or less means no limit.
        /// </summary>
        private int _anzahl = 5;
        /// <summary>
        /// Number as passed to StartFuzzySearch, kept unchanged so Onresult can restore _tmpNumber
        /// from it.
        /// </summary>
        private string _number = string.Empty;
        /// <summary>
        /// Line label put in front of every log message when not empty; only the three-argument
        /// constructor sets it to anything other than empty.
        /// </summary>
        private string _tapiline;
        /// <summary>
        /// Table passed to the current StartFuzzySearch call; Search iterates it in key order and
        /// compares each key with the working number.
        /// </summary>
        private SortedList<string, List<TelephonNumberItems>> _sortedListInternTelefonNumbers;

        /// <summary>
        /// Init Class
        /// </summary>
        ///
        public FuzzySearch()
        {
            // With no caller-supplied logging object, a new object is passed as SysLog's first
            // argument.
            _tapiLog = new SysLog(new object(), "CRM Tapi Interface", "CRM Tapi Manager");

            InstrList = new List<Instruction>();
            // The hit list exists from construction, so Onresult never meets a null list even
            // before the first run.
            _tmpTrefferList = new List<TelephonNumberItems>();
            _tapiline = string.Empty;
        }


        /// <summary>
        /// Same as the parameterless constructor, but hands the caller's object to the logger; Algo
        /// is not parsed here, so InstrList starts empty.
        /// </summary>
        public FuzzySearch(Object eventLogLogging)
        {
            _eventLogLogging = eventLogLogging;
            _tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");

            InstrList = new List<Instruction>();
            _tmpTrefferList = new List<TelephonNumberItems>();
            _tapiline = string.Empty;
        }

        /// <summary>
        /// Algo is assigned before Init runs because Init reads the script from that field.
        /// </summary>
        public FuzzySearch(string algo, string tapiline, Object eventLogLogging)
        {
            _eventLogLogging = eventLogLogging;
            _tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");

            InstrList = new List<Instruction>();
            _tmpTrefferList = new List<TelephonNumberItems>();

            Algo = algo;
            _tapiline = tapiline;
            // Exceptions thrown while parsing are logged instead of passed to the caller, so the
            // instance is still created, possibly with a partly filled InstrList.
            try
            {
                if (!string.IsNullOrEmpty(Algo))
                {
                    Init();
                }
                else
                {
                    // With an empty script a warning is logged and InstrList stays empty, so every
                    // later run returns no hits.
                    WriteLog(EventLogEntryType.Warning, "unscharfe Suche" + Environment.NewLine + "Es ist kein Suchalgorithmus vorhanden" + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "FuzzySearch-Init" + Environment.NewLine + ex.Message +
                                             Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }


        /// <summary>
        /// Logausgabe
        /// </summary>
        /// <param name="type"></param>
        /// <param name="msg"></param>
        private void WriteLog(EventLogEntryType type, string msg)
        {
            try
            {
                // Null or empty messages are dropped without any log entry.
                if (!string.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    // With a tapiline set, every message is preceded by a line naming it.
                    if (!string.IsNullOrEmpty(_tapiline))
                    {
                        _tapiLog.Log(type, "Tapiline: " + _tapiline + Environment.NewLine + msg + Environment.NewLine, 0);
                    }
                    else
                    {
                        _tapiLog.Log(type, msg + Environment.NewLine, 0);
                    }
                }
            }
            catch (NullReferenceException nrex)
            {
                _tapiLog.Log(EventLogEntryType.Error,
                             "FuzzySearch - WriteLog - NullReferenceException" + Environment.NewLine + nrex.Message +
                             Environment.NewLine + "StackTrace: " + nrex.StackTrace + Environment.NewLine + "LogMessage: " + msg + Environment.NewLine, 0);
            }
            catch (Exception exQ)
            {
                _tapiLog.Log(EventLogEntryType.Error,
                             "FuzzySearch - WriteLog - Exception" + Environment.NewLine + exQ.Message +
                             Environment.NewLine + "ExceptionType: " + exQ.GetType().Name + Environment.NewLine + "LogMessage: " + msg + Environment.NewLine, 0);
            }
        }



        /// <summary>
        /// Initialisierung des Suchalgorythmus
        /// </summary>
        private void Init()
        {
            // One instruction per piece, so "search(equal);onresult(break)" and a multi-line
            // script parse alike; a CRLF pair yields an empty piece between CR and LF, which the
            // filter below removes.
            char[] separators = { ';', '\r', '\n' };

            var tmpList = new List<string>();

            // Cleared so a re-parse replaces earlier steps instead of appending to them.
            InstrList.Clear();
            if (!string.IsNullOrEmpty(Algo))
            {
                var list = Algo.Trim().Split(separators);

                // Pieces are trimmed and empty ones dropped, e.g. "replace(\D,) ;\r\n
                // search(equal)" gives "replace(\D,)" and "search(equal)".
                tmpList.AddRange(
                                 list.Select(item => item.Trim()).Where(
                                                                        instr => !string.IsNullOrEmpty(instr)));

                foreach (var instr in tmpList)
                {
                    // Only pieces that begin with a keyword and end in ')' are parsed; anything
                    // else falls through to the warning at the end of the loop.
                    if (instr.StartsWith("replace") || instr.StartsWith("search") || instr.StartsWith("onresult"))
                    {

                        if (instr.EndsWith(")"))
                        {
                            // The parameter text is everything between the first '(' and the first
                            // ')', so a ')' inside a pattern ends the parameter text there.
                            var start = instr.IndexOf('(');
                            var ende = instr.IndexOf(')');

                            var param = String.Empty;
                            String[] paramm = null;

                            // When a bracket is missing or ')' comes before '(', paramm stays
                            // null.
                            if ((start != -1) && (ende != -1) && (start < ende))
                            {
                                param = instr.Substring(start + 1, ende - start - 1);
                                // Every comma separates parameters, so a comma inside a pattern
                                // turns it into an extra parameter.
                                paramm = param.Split(',');
                            }
                            

                            if (paramm != null)
                            {
                                // More than two parameters rejects the piece with a warning; Split
                                // returns at least one element, so "search()" reaches the keyword
                                // checks with one empty parameter.
                                if (paramm.Length == 0 || paramm.Length > 2)
                                {
                                    WriteLog(EventLogEntryType.Warning,
                                             "unscharfe Suche - Falsche Parameteranzahl: " + instr + Environment.NewLine);
                                    continue;
                                }
                            }


                            // Comparing the whole text before '(' rejects names that merely start
                            // with a keyword, e.g. "replaceall(x)" goes to the final else branch
                            // and is logged.
                            if (instr.StartsWith("replace") && instr.Split('(')[0].Trim() == "replace")
                            {
                                // The one-parameter form stores the pattern with an empty
                                // replacement, so matches are deleted; e.g. replace(\s) removes
                                // all whitespace from the number.
                                if (paramm != null && paramm.Length == 1)
                                {
                                    Instruction i = new Instruction
                                    {
                                        Key = Keywords.replace,
                                        Param1 = paramm[0].Trim(),
                                        Param2 = string.Empty
                                    };
                                    InstrList.Add(i);
                                }
                                // Only two-parameter replaces continue past here.
                                if (paramm == null || paramm.Length != 2)
                                {
                                    continue;
                                }

                                // An empty second parameter skips the digit check and is stored as
                                // empty, so "replace(\D,)" deletes non-digits just like the
                                // one-parameter form.
                                if (!string.IsNullOrEmpty(paramm[1]))
                                {
                                    paramm[1] = paramm[1].Trim();
                                    if (!string.IsNullOrEmpty(paramm[1]))
                                    {
                                        try
                                        {
                                            // Any non-digit in the replacement, such as '+',
                                            // rejects the whole instruction: "replace(^0049,+49)"
                                            // is dropped with a warning, while "replace(^0049,0)"
                                            // is kept.
                                            var reg = new Regex(@"(\D)");

                                            Match m = reg.Match(paramm[1]);
                                            if (!string.IsNullOrEmpty(m.Value))
                                            {
                                                WriteLog(EventLogEntryType.Warning, "2. Replace-Parameter prüfen" + Environment.NewLine + m.Value + " ist im 2. Parameter nicht erlaubt - nur Ziffern von 0-9" + Environment.NewLine + "Parameter: " + paramm[1] + Environment.NewLine + "Befehl: " + instr + Environment.NewLine);
                                                continue;
                                            }
                                        }
                                        catch (Exception exRep)
                                        {
                                            WriteLog(EventLogEntryType.Warning, "Replace-Parameter prüfen" + Environment.NewLine + exRep.Message + Environment.NewLine + "ExeptionType: " + Environment.NewLine + "Befehl: " + instr + Environment.NewLine);
                                            continue;
                                        }
                                    }
                                }

                                // Both parameters are trimmed again before the step is stored.
                                if (paramm != null)
                                {
                                    var i = new Instruction
                                    {
                                        Key = Keywords.replace,
                                        Param1 = paramm[0].Trim(),
                                        Param2 = paramm[1].Trim()
                                    };
                                    InstrList.Add(i);
                                }
                            }
                            else if (instr.StartsWith("search") && instr.Split('(')[0].Trim() == "search")
                            {
                                // search takes exactly one parameter, which must be one of the
                                // four mode words below, matched case-sensitively; anything else
                                // is logged and not added.
                                if (paramm != null && paramm.Length == 1)
                                {
                                    Instruction i = new Instruction
                                    {
                                        Key = Keywords.search,
                                        Param1 = paramm[0].Trim(),
                                        Param2 = string.Empty
                                    };
                                    try
                                    {
                                        if (i.Param1 == "contains" ||
                                            i.Param1 == "startwith" ||
                                            i.Param1 == "endwith" ||
                                            i.Param1 == "equal")
                                        {
                                            InstrList.Add(i);
                                        }
                                        else
                                        {
                                            WriteLog(EventLogEntryType.Warning, "unscharfe Suche - falscher Search-Parameter" + Environment.NewLine + "Befehl: " + instr + Environment.NewLine);
                                        }
                                    }
                                    catch (Exception exCommand)
                                    {
                                        WriteLog(EventLogEntryType.Warning, "Search-Parameter prüfen" + Environment.NewLine + exCommand.Message + Environment.NewLine + "ExceptionType: " + exCommand.GetType().Name + Environment.NewLine + "Befehl: " + instr + Environment.NewLine);
                                        continue;
                                    }
                                }
                                else
                                {
                                    WriteLog(EventLogEntryType.Warning,
                                             "unscharfe Suche: Search - Falsche Parameteranzahl: " + param +
                                             Environment.NewLine);
                                }
                                // Every search piece ends here, whether it was added or rejected.
                                continue;
                            }
                            else if (instr.StartsWith("onresult") && instr.Split('(')[0].Trim() == "onresult")
                            {
                                // onresult takes exactly one parameter, and only the word break is
                                // added.
                                if (paramm != null && paramm.Length == 1)
                                {
                                    Instruction i = new Instruction
                                    {
                                        Key = Keywords.onresult,
                                        Param1 = paramm[0].Trim(),
                                        Param2 = string.Empty
                                    };
                                    try
                                    {
                                        if (i.Param1 == "break")
                                        {
                                            InstrList.Add(i);
                                        }
                                        else
                                        {
                                            WriteLog(EventLogEntryType.Warning, "unscharfe Suche - falscher Onresult-Parameter" + Environment.NewLine + "Befehl: " + instr + Environment.NewLine);
                                        }
                                    }
                                    catch (Exception exCommand)
                                    {
                                        WriteLog(EventLogEntryType.Warning, "Onresult-Parameter prüfen" + Environment.NewLine + exCommand.Message + Environment.NewLine + "ExceptionType: " + exCommand.GetType().Name + Environment.NewLine + "Befehl: " + instr + Environment.NewLine);
                                        continue;
                                    }
                                }
                                else
                                {
                                    WriteLog(EventLogEntryType.Warning,
                                             "unscharfe Suche: Onresult - Falsche Parameteranzahl: " + param +
                                             Environment.NewLine);
                                }
                                continue;
                            }
                            else
                            {
                                // The piece starts with a keyword and ends with ')', but the text
                                // before '(' is not exactly that keyword.
                                WriteLog(EventLogEntryType.Warning,
                                         "unscharfe Suche" + Environment.NewLine +
                                         "Dieser Befehl kann nicht ausgeführt werden" + Environment.NewLine + instr +
                                         Environment.NewLine);
                                continue;
                            }
                            continue;
                        }
                    }
                    // Reached by pieces that do not start with a keyword or do not end with ')',
                    // e.g. "search(equal" or a stray word.
                    WriteLog(EventLogEntryType.Warning,
                             "unscharfe Suche" + Environment.NewLine +
                             "Dieser Befehl kann nicht ausgeführt werden" + Environment.NewLine + instr +
                             Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Klassenvariable, die die Ergebnisstrings halten soll
        /// </summary>
        List<TelephonNumberItems> _tmpTrefferList;



        /// <summary>
        /// Starten der Suche
        /// </summary>
        /// <param name="telefonListe">Liste der vorhandenen Nummern</param>
        /// <param name="num">Gesuchte Nummer</param>
        /// <param name="anzahl">maximale Anzahl der Treffer</param>
        /// <returns>Liste der gefundenen Nummern</returns>
        public List<TelephonNumberItems> StartFuzzySearch(SortedList<string, List<TelephonNumberItems>> telefonListe, string num, int anzahl)
        {
            // Each run logs the number, the limit and the full script.
            WriteLog(EventLogEntryType.Information, "StartFuzzySearch - Nummer: " + num + " - maximale Trefferanzahl: " + anzahl + Environment.NewLine + Algo);
            try
            {
                // Inputs are stored in fields because Replace, Search and Onresult read them from
                // there.
                _sortedListInternTelefonNumbers = telefonListe;
                _number = num;
                _anzahl = anzahl;
                // The working copy starts as the original number, and each replace step builds on
                // the previous step's result.
                _tmpNumber = _number;

                // A new list per run keeps hits from an earlier call out of this result; this list
                // is what the method returns, so the result is never null.
                _tmpTrefferList = new List<TelephonNumberItems>();

                // Trace for "replace(\D,); search(equal); onresult(break); replace(^\+49,0);
                // replace(\D,); search(equal)" with "+49 30 1234": the first replace gives
                // "49301234", which is looked up with equal; without a hit Onresult restores "+49
                // 30 1234", which becomes "0 30 1234", then "0301234", and is looked up again.
                foreach (var i in InstrList)
                {
                    var breaker = false;
                    // Each step has its own try block, so an exception in one step is logged and
                    // the remaining steps still run.
                    try
                    {
                        switch (i.Key)
                        {
                            case Keywords.replace:
                                _tmpNumber = Replace(_tmpNumber, i.Param1, i.Param2);
                                WriteLog(EventLogEntryType.Information, "unscharfe Suche: replace - Ausgangsnummer: " + _tmpNumber + Environment.NewLine + "1. Parameter: " + i.Param1 + " - 2. Parameter: " + i.Param2 + " - Ergebnis: " + _tmpNumber);
                                break;
                            case Keywords.search:
                                // Search adds to the shared hit list, so several search steps
                                // accumulate hits, and a key matched by two steps contributes its
                                // items twice.
                                Search(i.Param1, _tmpNumber);
                                break;
                            case Keywords.onresult:
                                // Onresult returns true only for break with at least one hit;
                                // without hits it also resets the working number to the original.
                                if (Onresult(i.Param1))
                                {
                                    WriteLog(EventLogEntryType.Information, "unscharfe Suche - onresult: true - abbrechen");
                                    breaker = true;
                                }
                                break;
                        }
                    }
                    catch (NullReferenceException nre)
                    {
                        WriteLog(EventLogEntryType.Error,
                             "StartFuzzySearch - switch - NullReferenceException" + Environment.NewLine + nre.Message +
                             Environment.NewLine + "StackTrace: " + nre.StackTrace + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error,
                                 "StartFuzzySearch - switch - Exception" + Environment.NewLine + ex.Message +
                                 "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }

                    // Leaving the loop skips all remaining steps; the hits gathered so far are
                    // returned.
                    if (breaker)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {

                // Catches anything thrown outside the per-step handler, so the method still
                // returns the hits collected so far.
                WriteLog(EventLogEntryType.Error, "StartFuzzySearch" + Environment.NewLine + ex.Message);
            }

            return _tmpTrefferList;
        }

        /// <summary>
        /// Unscharfe Suche (Replace-Funktion) 
        /// </summary>
        /// <param name="num">Nummer, die verarbeitet werden soll</param>
        /// <param name="param1">Regular Expression, nach der gefiltert werden soll</param>
        /// <param name="param2">Erstzungsparameter</param>
        /// <returns>Die umgeschriebene Nummer</returns>
        private string Replace(string num, string param1, string param2)
        {
            // Because regnum starts as num, a failing pattern returns the number unchanged.
            var regnum = num;
            var regEx = param1;

            DateTime dtBevore = DateTime.Now;

            try
            {
                // The pattern is compiled on every call, and an invalid pattern throws here;
                // Regex.Replace substitutes every match, e.g. "\D" with an empty replacement turns
                // "+49 30 1234" into "49301234".
                var reg = new Regex(regEx);
                regnum = reg.Replace(num, param2);
            }
            catch (Exception exq)
            {
                WriteLog(EventLogEntryType.Error, "unscharfe Suche: replace" + Environment.NewLine + exq.Message +
                                             Environment.NewLine + "ExceptionType: " + exq.GetType().Name + Environment.NewLine);
            }

            // The step's duration, measured with DateTime.Now, is logged as information on every
            // call, even after a failure.
            TimeSpan dtAfter = System.DateTime.Now.Subtract(dtBevore);
            WriteLog(EventLogEntryType.Information, "FuzzySearch - Replace - Dauer: " + dtAfter.TotalSeconds + " Sekunden");
            return regnum;
        }

        /// <summary>
        /// Compares each non-empty key of the current table with num according to command and
        /// appends the whole item list of every matching key to _tmpTrefferList, in the ascending
        /// key order of the SortedList.
        /// </summary>
        private void Search(string command, string num)
        {
            try
            {
                // For a null or empty number nothing is searched or logged, so a step after a
                // replace that deleted every character has no effect.
                if (!string.IsNullOrEmpty(num))
                {
                    WriteLog(EventLogEntryType.Information, "unscharfe Suche - Nummer " + num + " suchen - Parameter: " + command);

                    DateTime dtBevore = System.DateTime.Now;



                    // Collects one line per matching key with the elapsed time; the lines are
                    // written as a single log entry after the loop.
                    var trace = new StringBuilder("Command: " + command + Environment.NewLine);

                    // A null table makes this foreach throw NullReferenceException, which the
                    // outer catch logs.
                    foreach (var v in _sortedListInternTelefonNumbers)
                    {
                        if (!string.IsNullOrEmpty(v.Key))
                        {
                            switch (command)
                            {
                                case "contains":
                                    try
                                    {
                                        // contains matches num anywhere in the key, e.g. num
                                        // "1234" matches keys "0301234" and "12345".
                                        if (v.Key.Contains(num))
                                        {
                                            DateTime dtAfter = System.DateTime.Now;
                                            TimeSpan duration = dtAfter.Subtract(dtBevore);
                                            trace.AppendLine("Found - Command: contains - Dauer: " + duration.TotalSeconds +
                                                             " Sekunden");
                                            _tmpTrefferList.AddRange(v.Value);
                                            // The limit is checked only after a key's whole list
                                            // has been added, so the result can exceed it: with
                                            // limit 5 and four hits, a key with three items gives
                                            // seven; reaching the limit returns at once and skips
                                            // the final duration log and the trace.
                                            if (_anzahl > 0 && _tmpTrefferList.Count >= _anzahl)
                                            {
                                                return;
                                            }
                                        }
                                    }
                                    catch (Exception exq)
                                    {
                                        WriteLog(EventLogEntryType.Error, "unscharfe Suche: search - contains" + Environment.NewLine + exq.Message + Environment.NewLine + "ExceptionType: " + exq.GetType().Name + Environment.NewLine);
                                    }
                                    break;

                                case "startwith":
                                    try
                                    {
                                        // startwith matches when the key begins with num, e.g. num
                                        // "030" matches "0301234".
                                        if (v.Key.StartsWith(num))
                                        {
                                            DateTime dtAfter = System.DateTime.Now;
                                            TimeSpan duration = dtAfter.Subtract(dtBevore);
                                            trace.AppendLine("Found - Command: startwith - Dauer: " + duration.TotalSeconds +
                                                             " Sekunden");
                                            _tmpTrefferList.AddRange(v.Value);
                                            if (_anzahl > 0 && _tmpTrefferList.Count >= _anzahl)
                                            {
                                                return;
                                            }
                                        }
                                    }
                                    catch (Exception exq)
                                    {
                                        WriteLog(EventLogEntryType.Error, "unscharfe Suche: search - startwith" + Environment.NewLine + exq.Message + Environment.NewLine + "ExceptionType: " + exq.GetType().Name + Environment.NewLine);
                                    }
                                    break;

                                case "endwith":
                                    try
                                    {
                                        // endwith matches when the key ends with num, e.g. num
                                        // "1234" matches "0301234" but not "12345".
                                        if (v.Key.Contains(num) && v.Key.EndsWith(num))
                                        {
                                            DateTime dtAfter = System.DateTime.Now;

                                            TimeSpan duration = dtAfter.Subtract(dtBevore);
                                            trace.AppendLine("Found - Command: endwith - Dauer: " + duration.TotalSeconds +
                                                             " Sekunden");

                                            _tmpTrefferList.AddRange(v.Value);
                                            if (_anzahl > 0 && _tmpTrefferList.Count >= _anzahl)
                                            {
                                                return;
                                            }
                                        }
                                    }
                                    catch (Exception exq)
                                    {
                                        WriteLog(EventLogEntryType.Error, "unscharfe Suche: search - endwith" + Environment.NewLine + exq.Message + Environment.NewLine + "ExceptionType: " + exq.GetType().Name + Environment.NewLine);
                                    }
                                    break;

                                case "equal":
                                    try
                                    {
                                        // equal needs the key and the number to be exactly the
                                        // same string.
                                        if (v.Key == num)
                                        {
                                            DateTime dtAfter = System.DateTime.Now;

                                            TimeSpan duration = dtAfter.Subtract(dtBevore);
                                            trace.AppendLine("Found - Command: equal - Dauer: " + duration.TotalSeconds +
                                                             " Sekunden");

                                            _tmpTrefferList.AddRange(v.Value);
                                            if (_anzahl > 0 && _tmpTrefferList.Count >= _anzahl)
                                            {
                                                return;
                                            }
                                        }
                                    }
                                    catch (Exception exq)
                                    {
                                        WriteLog(EventLogEntryType.Error, "unscharfe Suche: search - equal" + Environment.NewLine + exq.Message + Environment.NewLine + "ExceptionType: " + exq.GetType().Name + Environment.NewLine);
                                    }
                                    break;

                                // An unknown mode is logged once per non-empty key because the
                                // switch sits inside the loop; Init stores only the four modes, so
                                // only steps added to InstrList directly reach this.
                                default:
                                    WriteLog(EventLogEntryType.Warning, "FuzzySearch - Der Parameter " + command + " kann nicht verwendet werden" + Environment.NewLine);
                                    break;
                            }
                        }
                    }
                    // The duration of the whole scan is logged together with the trace, only when
                    // the loop ran to the end without reaching the limit.
                    try
                    {
                        DateTime dtAfter = System.DateTime.Now;
                        TimeSpan duration = dtAfter.Subtract(dtBevore);

                        WriteLog(EventLogEntryType.Information, trace + "FuzzySearch - Search - Dauer: " + duration.TotalSeconds + " Sekunden");
                    }
                    catch (NullReferenceException nre)
                    {
                        WriteLog(EventLogEntryType.Error,
                                 "unscharfe Suche: search - Zeitmessung - NullReferenceException" + Environment.NewLine + nre.Message +
                                 Environment.NewLine + "StackTrace: " + nre.StackTrace + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error,
                                 "unscharfe Suche: search - Zeitmessung" + Environment.NewLine + ex.Message +
                                 Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }
                }
            }
            catch (InvalidOperationException iex)
            {
                WriteLog(EventLogEntryType.Error, "unscharfe Suche: search" + Environment.NewLine + iex.Message +
                                             Environment.NewLine + "Source:" + iex.Source + Environment.NewLine + "StackTrace: " + iex.StackTrace + Environment.NewLine);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "unscharfe Suche: search" + Environment.NewLine + ex.Message +
                                             Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        /// <summary>
        /// Decides whether StartFuzzySearch stops: for "break" it returns true when at least one
        /// hit has been collected, otherwise false.
        /// </summary>
        private bool Onresult(string command)
        {
            var result = false;
            DateTime dtBevore = DateTime.Now;

            try
            {
                if (command == "break")
                {
                    WriteLog(EventLogEntryType.Information, "FuzzySearch - Onresult(break)" + Environment.NewLine + "Trefferanzahl: " + _tmpTrefferList.Count);

                    // The count covers hits from every earlier search step of this run, not only
                    // the step just before.
                    if (_tmpTrefferList.Count > 0)
                    {
                        result = true;
                    }
                    else
                    {
                        // Without a hit the working number goes back to the original, so later
                        // replace steps start from the caller's number instead of the rewritten
                        // one.
                        _tmpNumber = _number;
                    }
                }
                else
                {
                    // Any other command returns false, so the run continues.
                    WriteLog(EventLogEntryType.Warning, "FuzzySearch - Onresult" + Environment.NewLine + "Der Parameter " + command + " kann nicht verwendet werden." + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "unscharfe Suche: onresult" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }

            // The duration is logged on every call, whatever the command was.
            TimeSpan dtAfter = System.DateTime.Now.Subtract(dtBevore);
            WriteLog(EventLogEntryType.Information, "FuzzySearch - Onresult - Dauer: " + dtAfter.TotalSeconds + " Sekunden");
            return result;
        }


        /// <summary>
        /// Enthält den zu verwendenden Algorythmus
        /// </summary>
        public string Algo;
    }
}
