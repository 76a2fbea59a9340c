/*
 * Popup contract: open with optional flags and labels, close, and an exit event.
 */
using System;
using UnityEngine;

public interface IPopup
{
    void Open(bool[] args = null, string[] labels = null);
    void Close();
    event Action OnExit;
}
