/*
 * Gives per-VR-system button state, either read on demand or pushed through ButtonStateChanged.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IButtonStateProvider
    {
        event EventHandler<ButtonState> ButtonStateChanged;
        VRSystemType SystemType { get; }
        ButtonState GetButtonState();
    }
}
