/*
 * Shows one saved test as a list row with its name and buttons to run or delete it. PopulateTest
 * must be called first, since it stores the paths and callbacks and wires both buttons. Run hands
 * the stored paths and name to the owner's callback, while delete first asks for confirmation
 * through the popup manager, then removes the test folder from disk.
 */
using System.Collections.Generic;
using System.IO;
using Synergy.Modules.PopupSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Utilities;
using Button = UnityEngine.UI.Button;

namespace Synergy.TestRunner
{
    public class AutoTestEntry: MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI _testNameTXT;
        [SerializeField] Button _runBtn;
        [SerializeField] Button _deleteBtn;
        
        string _folderPath;
        string _jsonPath;
        string _screenshotPath;
        string _testName;

        System.Action _afterDeleteAction;
        /// <summary>
        /// Receives the JSON path, screenshot path and test name, in that order.
        /// </summary>
        System.Action<string, string, string> _runTestAction;
        
        public void PopulateTest(string jsonPath, string screenshotPath, string folderPath, string testName,
                                System.Action<string, string, string> runTestAction,
                                System.Action afterDeleteAction)
        {
            _jsonPath = jsonPath;
            _screenshotPath = screenshotPath;
            _folderPath = folderPath;
            _testName = testName;
            _runTestAction = runTestAction;
            _afterDeleteAction = afterDeleteAction;
            
            // AddListener appends, so each further PopulateTest call adds another handler to each
            // button.
            _runBtn.onClick.AddListener(RunTest);
            _deleteBtn.onClick.AddListener(DeleteTest);
            _testNameTXT.text = _testName;
        }

        void RunTest()
        {
            _runTestAction.Invoke(_jsonPath, _screenshotPath, _testName);
        }

        void DeleteTest()
        {
            // Cancel carries no action; only the Delete button's action touches the disk.
            var requestPopup = new RequestPopupSettings
            {
                Header = "Delete test?",
                Message = "This will delete the test locally\nCommit this change if you want it deleted on server",
                MessageType = PopupManager.MessageType.warning,
                Buttons = new List<PopupButton>
                {
                    new("Cancel", null, global::Common.CVI.StylableButton.ColorTheme.Gray),
                    new("Delete", () =>
                    {
                        // The recursive flag removes the folder with all its contents; the
                        // after-delete callback runs only if this returns without throwing.
                        Directory.Delete(_folderPath, true);
                        _afterDeleteAction.Invoke();
                        return;
                    }, global::Common.CVI.StylableButton.ColorTheme.Red)
                }
            };
            
            PopupManager.Instance.CallRequestPopup(requestPopup);
        }
    }
}
