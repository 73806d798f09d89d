/*
 * Spreads a six-digit code over six one-character entry boxes and keeps them in step with the
 * two-way bindable Code string. Typing a digit rebuilds Code and moves focus forward. Clearing a
 * box moves focus back. Text longer than one character is treated as a paste and spread from that
 * box onward. The _isUpdating flag is raised around programmatic writes so the entry and property
 * handlers don't re-enter each other.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;

namespace RestaurantPosMAUI.Controls;

public partial class OtpInputView : ContentView
{
    public const int DigitCount = 6;

    public static readonly BindableProperty CodeProperty =
        BindableProperty.Create(
            nameof(Code),
            typeof(string),
            typeof(OtpInputView),
            string.Empty,
            BindingMode.TwoWay,
            propertyChanged: OnCodePropertyChanged);

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    /// <summary>
    /// Stays empty until the constructor fills it, which is why FocusFirst and ApplyCodeFromBinding
    /// check its length first.
    /// </summary>
    private Entry[] _entries = Array.Empty<Entry>();
    private bool _isUpdating;

    public OtpInputView()
    {
        InitializeComponent();

        _entries = new[]
        {
            DigitEntry0,
            DigitEntry1,
            DigitEntry2,
            DigitEntry3,
            DigitEntry4,
            DigitEntry5
        };

        for (var index = 0; index < DigitCount; index++)
        {
            // A per-iteration copy, so each handler keeps its own box index instead of the loop's
            // final value.
            var currentIndex = index;
            _entries[index].TextChanged += (_, e) => OnDigitTextChanged(currentIndex, e.NewTextValue);
            _entries[index].Completed += (_, _) =>
            {
                if (currentIndex < DigitCount - 1)
                    _entries[currentIndex + 1].Focus();
            };
        }
    }

    public void FocusFirst()
    {
        if (_entries.Length > 0)
            _entries[0].Focus();
    }

    public void Clear()
    {
        _isUpdating = true;
        foreach (var entry in _entries)
            entry.Text = string.Empty;
        Code = string.Empty;
        _isUpdating = false;
        FocusFirst();
    }

    private static void OnCodePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not OtpInputView view || view._isUpdating)
            return;

        view.ApplyCodeFromBinding(newValue?.ToString() ?? string.Empty);
    }

    private void ApplyCodeFromBinding(string code)
    {
        if (_entries.Length == 0)
            return;

        _isUpdating = true;
        // Padding with spaces blanks the trailing boxes, so "12" fills boxes 0 and 1 and clears
        // boxes 2 to 5. Any non-digit character also clears its box.
        var digits = code.PadRight(DigitCount).ToCharArray();
        for (var i = 0; i < DigitCount; i++)
            _entries[i].Text = char.IsDigit(digits[i]) ? digits[i].ToString() : string.Empty;
        _isUpdating = false;
    }

    private void OnDigitTextChanged(int index, string newText)
    {
        if (_isUpdating || index >= _entries.Length)
            return;

        // More than one character at once comes from a paste or autofill rather than a keystroke.
        if (!string.IsNullOrEmpty(newText) && newText.Length > 1)
        {
            ApplyPastedCode(newText, index);
            return;
        }

        if (!string.IsNullOrEmpty(newText) && !char.IsDigit(newText[0]))
        {
            _isUpdating = true;
            _entries[index].Text = string.Empty;
            _isUpdating = false;
            return;
        }

        // Code is the plain concatenation of the boxes, so an empty middle box shortens it: "1",
        // "", "3" gives "13".
        SyncCodeFromEntries();

        if (!string.IsNullOrEmpty(newText) && index < DigitCount - 1)
            _entries[index + 1].Focus();
        else if (string.IsNullOrEmpty(newText) && index > 0)
            _entries[index - 1].Focus();
    }

    private void ApplyPastedCode(string pasted, int startIndex)
    {
        var digits = pasted.Where(char.IsDigit).Take(DigitCount).ToArray();
        _isUpdating = true;
        foreach (var entry in _entries)
            entry.Text = string.Empty;

        // Digits that would pass the last box are dropped. Pasting "123456" at box 2 fills boxes 2
        // to 5 with 1 to 4.
        for (var i = 0; i < digits.Length && startIndex + i < DigitCount; i++)
            _entries[startIndex + i].Text = digits[i].ToString();

        _isUpdating = false;
        SyncCodeFromEntries();

        // Focus goes to the box after the last digit placed, capped at the last box. For the
        // example above, min(2+6, 5) gives 5.
        var focusIndex = Math.Min(startIndex + digits.Length, DigitCount - 1);
        _entries[focusIndex].Focus();
    }

    public string GetCurrentCode()
    {
        SyncCodeFromEntries();
        return new string(Code.Where(char.IsDigit).Take(DigitCount).ToArray());
    }

    private void SyncCodeFromEntries()
    {
        _isUpdating = true;
        Code = string.Concat(_entries.Select(entry => entry.Text ?? string.Empty));
        _isUpdating = false;
    }
}
