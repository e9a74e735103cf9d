using Evrizo.Core.Automation;
using FlaUI.Core.Input;

namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// Runs a parsed automation <see cref="AutomationRequest"/> through the FlaUI session.
///
/// Reliability:
///  * element waits and reads are polled against a per-step deadline (<c>--element-timeout</c>);
///  * a script-wide <c>--timeout-ms</c> caps every deadline, so a slow element ends the run with
///    a structured per-step failure rather than hanging the test.
///
/// The service stays UI-agnostic: no domain values are hard-coded here.
/// </summary>
internal sealed class FlaUiInterpreter
{
    private readonly AutomationRequest _request;
    private readonly Dictionary<string, string> _vars;
    private readonly Dictionary<string, string> _output = new(StringComparer.Ordinal);
    private readonly long _overallDeadlineTick;

    /// <summary>Short poll spacing for script waits; keeps latency low without busy-spinning.</summary>
    private const int PollDelayMs = 100;

    public FlaUiInterpreter(AutomationRequest request)
    {
        _request = request;
        // The vars are copied so that read, getClipboard, windowTitle and mousePos can write into
        // them without changing request.Vars. Null vars start empty, and names are matched
        // case-sensitively.
        _vars = new Dictionary<string, string>(request.Vars ?? new Dictionary<string, string>(), StringComparer.Ordinal);

        // The script-wide timeout is a hard upper bound; per-step deadlines are capped by it.
        _overallDeadlineTick = Environment.TickCount64 + Math.Max(1, request.TimeoutMs);
    }

    public async Task<AutomationResponse> RunAsync(IReadOnlyList<AutomationCommand> commands, CancellationToken ct)
    {
        var traces = new List<AutomationStepTrace>(commands.Count);
        using var session = new FlaUiSession();

        // A wired pid is attached before any step runs. If that fails, the run returns with an
        // empty trace and no line number, because no script line is to blame.
        if (_request.TargetPid is int wiredPid)
        {
            try
            {
                session.AttachByPid(wiredPid);
            }
            catch (AutomationFailure f)
            {
                // The trace list is still empty here, but it is passed on so the response shape
                // matches other failures.
                return AutomationResponse.Fail($"could not attach to wired process pid {wiredPid}: {f.Message}", traces: traces);
            }
        }

        foreach (var command in commands)
        {
            try
            {
                // The check runs before each step, so a cancelled token stops the run at a step
                // boundary. A cancellation raised inside a step's delay or poll lands in the same
                // catch and is reported as "timed out".
                ct.ThrowIfCancellationRequested();
                var detail = await ExecuteAsync(session, command, ct);
                traces.Add(new AutomationStepTrace(command.Line, command.Verb, true, detail));
            }
            catch (OperationCanceledException)
            {
                traces.Add(new AutomationStepTrace(command.Line, command.Verb, false, "timed out"));
                return AutomationResponse.Fail($"automation timed out after {_request.TimeoutMs}ms", command.Line, traces);
            }
            catch (Exception ex)
            {
                // Deadline misses from PollUntilAsync and AssertAsync are AutomationFailure, not
                // cancellation. They end up here and are reported with the script line, not as
                // "timed out".
                traces.Add(new AutomationStepTrace(command.Line, command.Verb, false, ex.Message));
                return AutomationResponse.Fail($"line {command.Line}: {ex.Message}", command.Line, traces)
                    with { FailureKind = ex is AutomationFailure ? FailureKind.Assertion : FailureKind.Infrastructure };
            }
        }

        var title = session.CurrentWindowTitle;
        // Output is null rather than an empty map when no output step ran.
        return AutomationResponse.Ok(title is null ? $"ran {traces.Count} step(s)" : $"ran {traces.Count} step(s); focused '{title}'", traces, _output.Count > 0 ? _output : null);
    }

    // ------------------------------------------------------------------
    // Deadline helpers
    // ------------------------------------------------------------------

    /// <summary>Deadline tick for a fresh element wait/interaction from now.</summary>
    private long ElementDeadlineTick() => Cap(Environment.TickCount64 + _request.ElementTimeoutMs);

    /// <summary>Deadline tick for the current step, capped by the overall run deadline.</summary>
    private long StepDeadlineTick(int ms) => Cap(Environment.TickCount64 + ms);

    private long Cap(long tick) => Math.Min(tick, _overallDeadlineTick);

    /// <summary>
    /// The session's per-element resolution budget is a single shared value, so it is set from the
    /// current script deadline before every session call that may resolve an element.
    /// </summary>
    private long ElementStep(FlaUiSession session)
    {
        var deadline = ElementDeadlineTick();
        // This is clamped at 0 because the overall deadline may already have passed. For example,
        // with 300 ms left in the run and a 5000 ms element timeout, the budget is 300. With the
        // run already over, it is 0.
        session.SetElementBudgetMs((int)Math.Max(0, deadline - Environment.TickCount64));
        return deadline;
    }

    // ------------------------------------------------------------------
    // Dispatch
    // ------------------------------------------------------------------

    private async Task<string> ExecuteAsync(FlaUiSession session, AutomationCommand command, CancellationToken ct)
    {
        switch (command)
        {
            case AttachCommand a:
            {
                var target = R(a.Target);
                // NumberStyles.None rejects signs and whitespace. For example, "1234" attaches by
                // pid, while "notepad", "-5", " 12" and "0" are all treated as process names.
                if (int.TryParse(target, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var atPid) && atPid > 0)
                {
                    session.AttachByPid(atPid);
                }
                else
                {
                    session.AttachByName(target);
                }
                return $"attached '{target}'";
            }

            case FocusMainCommand:
                return $"focused '{session.FocusMain()}'";

            case FocusWindowCommand f:
            {
                var title = R(f.TitleSubstring);
                // Blank titles are rejected here, before the session is asked to match a
                // substring.
                if (string.IsNullOrWhiteSpace(title)) throw new AutomationFailure("focus title resolved to empty");
                return $"focused '{session.FocusWindow(title)}'";
            }

            case WaitWindowCommand w:
            {
                var title = R(w.TitleSubstring);
                // Blank titles are rejected for the same reason as focus. The wait uses its own
                // timeout, capped by the run deadline.
                if (string.IsNullOrWhiteSpace(title)) throw new AutomationFailure("waitWindow title resolved to empty");
                await PollUntilAsync(() => session.WindowExists(title), StepDeadlineTick(Ms(w.TimeoutMs)), () => $"window '{title}' not found within the wait budget", ct);
                return "present";
            }

            case MoveCommand m:
                session.Move(Int(m.X, "x"), Int(m.Y, "y"));
                return $"{Int(m.X, "x")},{Int(m.Y, "y")}";

            case MoveRelCommand m:
                session.MoveRel(Int(m.Dx, "dx"), Int(m.Dy, "dy"));
                return "moved";

            case ClickCommand c:
                session.Click(c.Kind);
                return c.Kind.ToString().ToLowerInvariant();

            case DragToCommand d:
                session.DragTo(Int(d.X, "x"), Int(d.Y, "y"));
                return "dragged";

            case ScrollCommand s:
                session.Scroll(Int(s.Lines, "lines"));
                return "scrolled";

            case ClickElementCommand ce:
                session.ClickElement(Sel(ce.Selector), ce.Kind, ElementStep(session), ct);
                return "clicked";

            case HoverCommand he:
                session.Hover(Sel(he.Selector), ElementStep(session), ct);
                return "hovered";

            case FocusElementCommand fe:
                session.FocusElement(Sel(fe.Selector), ElementStep(session), ct);
                return "focused";

            case SetValueCommand sv:
                session.SetValue(Sel(sv.Selector), R(sv.Value), ElementStep(session), ct);
                return "value set";

            case ClearValueCommand cv:
                session.SetValue(Sel(cv.Selector), "", ElementStep(session), ct);
                return "value cleared";

            case InvokeCommand iv:
                return session.Invoke(Sel(iv.Selector), ElementStep(session), ct);

            case ToggleCommand t:
                return session.Toggle(Sel(t.Selector), t.State, ElementStep(session), ct);

            case SelectCommand se:
                session.Select(Sel(se.Selector), ElementStep(session), ct);
                return "selected";

            case ExpandCommand ex:
                session.Expand(Sel(ex.Selector), ElementStep(session), ct);
                return "expanded";

            case CollapseCommand co:
                session.Collapse(Sel(co.Selector), ElementStep(session), ct);
                return "collapsed";

            case ScrollIntoViewCommand siv:
                session.ScrollIntoView(Sel(siv.Selector), ElementStep(session), ct);
                return "scrolled";

            case WaitElementCommand we:
            {
                var sel = Sel(we.Selector);
                var deadline = StepDeadlineTick(Ms(we.TimeoutMs));
                // This mirrors ElementStep but uses the wait's own timeout, which falls back to
                // the element timeout. An explicit waitElement timeout can therefore be longer or
                // shorter than the element timeout, but never longer than the run.
                session.SetElementBudgetMs((int)Math.Max(0, deadline - Environment.TickCount64));

                // waitElement … property <p> [op] <value> — poll the property read, not just presence.
                if (we.Property is { } p)
                {
                    var (op, cmp) = Operands(we.Property, we.Op, we.CompareTo);
                    // This records whether the property was ever read. The failure message can
                    // then say "not satisfied" rather than describing a missing element.
                    var matched = false;
                    await PollUntilAsync(
                        () =>
                        {
                            if (!session.TryReadPropertyNow(sel, p, out var v))
                            {
                                return false;
                            }
                            matched = true;
                            // A null result (operator not recognised) counts as not matched, so
                            // polling continues until the deadline.
                            return AutomationOperators.Evaluate(op, v, cmp) ?? false;
                        },
                        deadline,
                        () => matched
                            ? $"waitElement {sel.Describe()} property {p} {op} not satisfied within the wait budget"
                            : session.DescribeMissing(sel, ElementReadiness.Match),
                        ct);
                    return "matched";
                }

                // waitElement … state absent — poll until the element is gone.
                if (we.State == WaitState.Absent)
                {
                    await PollUntilAsync(
                        () => !session.ElementExistsNow(sel),
                        deadline,
                        () => $"element {sel.Describe()} still present after the wait budget",
                        ct);
                    return "absent";
                }

                await PollUntilAsync(
                    () => session.ElementExistsNow(sel),
                    deadline,
                    () => session.DescribeMissing(sel, ElementReadiness.Match),
                    ct);
                return "present";
            }

            case TypeCommand t:
                session.Type(R(t.Text), _request.InterKeyDelayMs, ct);
                return $"{R(t.Text).Length} char(s)";

            case KeysCommand k:
                session.Keys(Chord(R(k.Chord)));
                return R(k.Chord);

            case KeyDownCommand d:
                session.KeyDown(SingleKey(R(d.Key)));
                return $"down {R(d.Key)}";

            case KeyUpCommand u:
                session.KeyUp(SingleKey(R(u.Key)));
                return $"up {R(u.Key)}";

            case MoveWindowCommand mw:
                session.MoveWindow(Int(mw.X, "x"), Int(mw.Y, "y"));
                return "moved window";

            case ResizeWindowCommand rw:
                session.ResizeWindow(Int(rw.W, "w"), Int(rw.H, "h"));
                return "resized window";

            case WindowStateCommand ws:
                if (ws.State == WindowStateKind.Close)
                {
                    session.CloseWindow();
                    return "closed";
                }
                session.SetWindowState(ws.State);
                return ws.State.ToString();

            case SetClipboardCommand sc:
                ClipboardSta.SetText(R(sc.Text), ct);
                return "clipboard set";

            case GetClipboardCommand gc:
                _vars[gc.Into] = ClipboardSta.GetText(ct);
                return $"{gc.Into}={_vars[gc.Into]}";

            case ReadCommand rd:
            {
                var value = session.ReadProperty(Sel(rd.Selector), rd.Property, ElementStep(session), ct);
                // The value becomes a variable immediately, so later steps can use it in templates
                // and selectors.
                _vars[rd.Into] = value;
                return $"{rd.Into}={value}";
            }

            case WindowTitleCommand wt:
                // An empty string is stored when no window is focused, so later templates that use
                // the variable still resolve.
                _vars[wt.Into] = session.CurrentWindowTitle ?? "";
                return $"{wt.Into}={_vars[wt.Into]}";

            case MousePosCommand mp:
            {
                var pos = Mouse.Position;
                _vars[mp.Into] = $"{pos.X},{pos.Y}";
                return $"{mp.Into}={_vars[mp.Into]}";
            }

            case OutputCommand o:
                // Writing the same output field twice keeps the last value.
                _output[o.Field] = R(o.Value);
                return $"{o.Field}={_output[o.Field]}";

            case AssertCommand asrt:
                return await AssertAsync(session, asrt, ct);

            case WaitCommand w:
                // This delay is bounded only by ct, not by the run deadline helpers.
                await Task.Delay(Int(w.Milliseconds, "wait"), ct);
                return $"{Int(w.Milliseconds, "wait")}ms";

            default:
                throw new AutomationFailure($"unhandled command '{command.Verb}'");
        }
    }

    /// <summary>
    /// Evaluates an <c>assert</c> command: either a whole-value check on a template operand, or a
    /// UIA property check on an element (the element read is resolve-retried up to the per-step
    /// budget). On failure the message names the actual value, the operator and the expected value,
    /// or describes the missing element when it never resolved.
    /// </summary>
    private async Task<string> AssertAsync(FlaUiSession session, AssertCommand a, CancellationToken ct)
    {
        // Operands are resolved before the selector branch, so a template-only assert also gets
        // the defaults. With no property given, that default is "isNotEmpty" with an empty
        // comparand.
        var (op, compareTo) = Operands(a.Property, a.Op, a.CompareTo);

        if (a.Selector is null)
        {
            return EvaluateOrThrow(R(a.Value), op, compareTo);
        }

        var sel = Sel(a.Selector);
        // When a selector is present, the assert form always carries a property.
        var prop = a.Property!.Value;
        var deadline = ElementStep(session);

        // IsExpanded goes through the session's full property read; everything else is a
        // single UIA property read, polled until it matches.
        if (prop == ElementProperty.IsExpanded)
        {
            // This single read is given the same deadline. It is not re-polled, so the value it
            // returns is final.
            return EvaluateOrThrow(session.ReadProperty(sel, prop, deadline, ct), op, compareTo);
        }

        var last = "";
        var matched = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (session.TryReadPropertyNow(sel, prop, out var actual))
            {
                matched = true;
                last = actual;
                var ok = AutomationOperators.Evaluate(op, actual, compareTo);
                // Unlike waitElement, an unrecognised operator fails immediately here instead of
                // polling until the deadline.
                if (ok is null)
                {
                    throw new AutomationFailure($"unknown operator '{op}'");
                }
                if (ok.Value)
                {
                    return "ok";
                }
            }

            // The deadline is checked only after a read, so even an expired budget reads the
            // element once before failing.
            if (Environment.TickCount64 >= deadline)
            {
                throw new AutomationFailure(
                    matched
                        ? $"assertion failed: '{last}' {op}{(compareTo.Length > 0 ? $" '{compareTo}'" : "")}"
                        : $"assertion failed: {session.DescribeMissing(sel, ElementReadiness.Match)}");
            }

            await Task.Delay(PollDelayMs, ct);
        }
    }

    private static string EvaluateOrThrow(string actual, string op, string compareTo)
    {
        var ok = AutomationOperators.Evaluate(op, actual, compareTo);
        if (ok is null)
        {
            throw new AutomationFailure($"unknown operator '{op}'");
        }
        if (!ok.Value)
        {
            throw new AutomationFailure($"assertion failed: '{actual}' {op}{(compareTo.Length > 0 ? $" '{compareTo}'" : "")}");
        }
        return "ok";
    }

    /// <summary>
    /// Resolves effective operator/comparand for a property assert: an explicit operator and
    /// comparand win; the bare form means "equals true" for a Boolean property, otherwise the
    /// presence test "isNotEmpty".
    /// </summary>
    private (string Op, string Comparand) Operands(ElementProperty? prop, string? explicitOp, ScriptValue? compareTo)
    {
        // For the Boolean properties, the bare form means "equals true". For example, "assert …
        // property: enabled" checks Enabled equals "true".
        var op = explicitOp ?? (prop is ElementProperty.IsOffscreen or ElementProperty.HasKeyboardFocus or ElementProperty.Enabled or ElementProperty.IsExpanded
            or ElementProperty.Checked or ElementProperty.Selected or ElementProperty.Exists
            ? "equals"
            : "isNotEmpty");

        // An explicit "equals" with no comparand compares against the empty string, not "true".
        var cmp = compareTo is not null
            ? R(compareTo)
            : (op == "equals" && explicitOp is null ? "true" : "");
        return (op, cmp);
    }

    // ------------------------------------------------------------------
    // Operand resolution
    // ------------------------------------------------------------------

    private string R(ScriptValue v)
    {
        if (!ScriptTemplate.Resolve(v.Raw, _vars, out var text, out var error))
        {
            throw new AutomationFailure(error!);
        }
        return text!;
    }

    private int Int(ScriptValue v, string what)
    {
        var s = R(v);
        // Only a leading sign is allowed. "-5" parses, but " 5", "5.0" and "1,000" fail with the
        // value echoed back.
        if (!int.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            throw new AutomationFailure($"{what} must be an integer, got '{s}'");
        }
        return n;
    }

    /// <summary>Resolves an optional millisecond value, falling back to the element timeout.</summary>
    private int Ms(ScriptValue? v)
    {
        if (v is null)
        {
            return _request.ElementTimeoutMs;
        }
        var n = Int(v, "timeout");
        // Zero is accepted and means a single check with no waiting.
        if (n < 0)
        {
            throw new AutomationFailure($"timeout must be non-negative, got '{n}'");
        }
        return n;
    }

    private ElementSelector Sel(SelectorTemplate t)
    {
        if (!t.TryResolve(_vars, out var selector, out var error))
        {
            throw new AutomationFailure(error!);
        }
        return selector!;
    }

    private static KeyChord Chord(string raw)
    {
        if (!AutomationKeys.TryParseChord(raw, out var chord, out var error))
        {
            throw new AutomationFailure(error!);
        }
        return chord!;
    }

    private static ushort SingleKey(string raw) => KeyChordMap.ToVirtualKey(raw);

    // ------------------------------------------------------------------
    // Polling
    // ------------------------------------------------------------------

    /// <summary>
    /// Polls <paramref name="condition"/> until it is true or <paramref name="deadlineTick"/> passes.
    /// On timeout, throws the message produced by <paramref name="failWhat"/>.
    /// </summary>
    private static async Task PollUntilAsync(Func<bool> condition, long deadlineTick, Func<string> failWhat, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (condition())
            {
                return;
            }
            // The condition is tested before the deadline, so a zero or already-expired budget
            // still gets exactly one attempt.
            if (Environment.TickCount64 >= deadlineTick)
            {
                throw new AutomationFailure(failWhat());
            }
            // Passing ct lets cancellation interrupt the wait between polls instead of after it.
            await Task.Delay(PollDelayMs, ct);
        }
    }
}
