/*
 * Shows a dialog with a title, a message and confirm and cancel buttons, hiding chosen objects
 * while it is up. Show stores the callbacks and close mode, hides each active object in the hide
 * list and remembers it, then activates the dialog. Close re-enables exactly those objects,
 * restores the cancel button root, hides the dialog, then runs the callback. With
 * closeSelfOnAction false, the buttons only run their callbacks and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// A simple dialog widget for the settings menu.
/// </summary>
public class SettingsMenuDialog : MonoBehaviour
{
    [SerializeField] private TMP_Text _title;
    [SerializeField] private TMP_Text _message;
    [SerializeField] private Button _confirmButton;
    [SerializeField] private Button _cancelButton;
    [SerializeField] private GameObject _cancelButtonGoRoot;

    private bool _closeOnAction;
    private Action _onConfirm;
    private Action _onCancel;
    [SerializeField] private GameObject[] _disableOnShow;
    private readonly List<GameObject> _enabledWhenShownGOs = new List<GameObject>();

    private void Awake()
    {
        _confirmButton.onClick.AddListener(OnConfirm);
        _cancelButton.onClick.AddListener(OnCancel);
    }

    private void OnCancel()
    {
        if (_closeOnAction)
        {
            Close(_onCancel);
        } else {
            _onCancel?.Invoke();
        }
    }

    private void OnConfirm()
    {
        if (_closeOnAction)
        {
            Close(_onConfirm);
        }
        else
        {
            _onConfirm?.Invoke();
        }
    }

    private void Close(Action withAction)
    {
        foreach (var go in _enabledWhenShownGOs)
        {
            go.SetActive(true);
        }
        // Undoes the hiding done by ShowOkOnly, so a later Show displays both buttons again.
        _cancelButtonGoRoot.SetActive(true);
        this.gameObject.SetActive(false);
        // Runs last, after the dialog is hidden, so the callback can call Show again without Close
        // undoing it.
        withAction?.Invoke();
    }

    public void Show(string title, string message, Action onConfirm, Action onCancel, bool closeSelfOnAction = true)
    {
        _closeOnAction = closeSelfOnAction;
        _onConfirm = onConfirm;
        _onCancel = onCancel;

        _enabledWhenShownGOs.Clear();
        foreach (var g in _disableOnShow)
        {
            // Only objects that were active get recorded, so Close leaves objects that were
            // already hidden alone.
            if (g.activeSelf)
            {
                g.SetActive(false);
                _enabledWhenShownGOs.Add(g);
            }
        }

        _title.text = title;
        _message.text = message;
        this.gameObject.SetActive(true);
    }


    /// <summary>
    /// Show the dialog with only a confirm button.
    /// </summary>
    public void ShowOkOnly(string title, string message, Action onConfirm, bool closeSelfOnAction = true)
    {
        _cancelButtonGoRoot.SetActive(false);
        Show(title, message, onConfirm, null, closeSelfOnAction);
    }
}
