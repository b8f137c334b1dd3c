/*
 * Carries the previous and new InputLanguageState for an input-state change; both values are fixed
 * at construction.
 */
using System;
using LiveCursor.Interop;

namespace LiveCursor.Services;

public class InputStateChangedEventArgs : EventArgs
{
    public InputLanguageState OldState { get; }
    public InputLanguageState NewState { get; }
    public InputStateChangedEventArgs(InputLanguageState oldState, InputLanguageState newState)
    {
        OldState = oldState;
        NewState = newState;
    }
}
