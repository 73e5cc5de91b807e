/*
 * Runs a Photon RPC stress test. After a confirmation popup, a coroutine sends the numbered RPCs
 * 1..totalMessages to all clients, the sender included, one per interval. Each client records the
 * indexes it receives in a set for each sender actor and logs the gaps below the highest index
 * seen. It does this after every 100 distinct messages, on a sender's final index, and in a
 * summary when its own send loop ends. Stopping clears the send progress and the received data
 * together.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Synergy.Modules.PopupSystem;
using UnityEngine;
using BelvoTo.Utilities;

public class PhotonDebuggingHelper : MonoBehaviourPunCallbacks
{
    [Header("Sending Settings")]
    [SerializeField] private int totalMessages = 10000;

    [SerializeField] private float intervalSeconds = 0.1f;

    /// <summary>
    /// Sender actor number mapped to the distinct indexes received; a duplicate RPC adds nothing to
    /// the set.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> _received = new();
    /// <summary>
    /// Senders whose last index has arrived, so the final report prints once per sender until the
    /// next reset.
    /// </summary>
    private readonly Dictionary<int, bool> _completed = new();

    /// <summary>
    /// Last index sent: 0 before a run, totalMessages after a finished run.
    /// </summary>
    private int _currentIndex;

    private bool _isSending;
    private Coroutine _sendRoutine;

    public void StartSendingRPC()
    {
        if (!PhotonNetwork.IsConnected)
        {
            PopupManager.Instance.CallFadePopup(new PopupSettings
            {
                Message = "Photon not connected. Cannot start Photon debugging",
                MessageType = PopupManager.MessageType.warning
            });

            return;
        }

        // A second press while running offers cancellation rather than starting a second
        // coroutine.
        if (_isSending)
        {
            PopupManager.Instance.CallRequestPopup(new RequestPopupSettings
            {
                Header = "Photon debug running",
                Message = "Do you want to cancel debug session?" + System.Environment.NewLine + "You can start it again after you cancelled on all devices",
                MessageType = PopupManager.MessageType.request,
                Buttons = new List<PopupButton>(1)
                {
                    new("No", () => { return; }),
                    new("Yes", StopSending)
                }
            });

            return;
        }

        PopupManager.Instance.CallRequestPopup(new RequestPopupSettings
        {
            Header = "Photon debug",
            Message = "Start photon debug?",
            MessageType = PopupManager.MessageType.request,
            Buttons = new List<PopupButton>(1)
            {
                new("No", () => { return; }),
                new("Yes", StartSending)
            }
        });
    }

    private void StartSending()
    {
        Debug.Log("[PhotonDebug] Starting message stress test...");
        // A finished run leaves _currentIndex at totalMessages, which would skip the send loop, so
        // everything is reset first.
        if (_currentIndex >= totalMessages)
            ResetState();
        _isSending = true;
        _sendRoutine = StartCoroutine(SendMessagesCoroutine());
    }

    private void StopSending()
    {
        _isSending = false;
        if (_sendRoutine != null)
            StopCoroutine(_sendRoutine);

        Debug.Log("[PhotonDebug] Stopped sending messages");
        // Also discards what was received from other players, not just the local send progress.
        ResetState();
    }

    private void ResetState()
    {
        _currentIndex = 0;
        _received.Clear();
        _completed.Clear();
    }

    private IEnumerator SendMessagesCoroutine()
    {
        Debug.Log("[PhotonDebug] Sending messages from player " + PhotonNetwork.LocalPlayer.ActorNumber);

        while (_currentIndex < totalMessages)
        {
            // Incremented before sending, so the first index sent is 1, matching the range the RPC
            // handler accepts.
            _currentIndex++;

            // Send RPC
            photonView.RPC("RPC_StressMessage", RpcTarget.All, PhotonNetwork.LocalPlayer.ActorNumber,
                _currentIndex);

            var indexesLeft = totalMessages - _currentIndex;

            if (_currentIndex % 100 == 0)
                Debug.Log($"[PhotonDebug] Sending… {_currentIndex}/{totalMessages} ({indexesLeft} left)");

            // With the defaults, 10000 messages at 0.1 s take at least 1000 seconds.
            yield return new WaitForSeconds(intervalSeconds);
        }

        Debug.Log("[PhotonDebug] Finished sending all messages.");

        Debug.LogError("[PhotonDebug] Final summary — checking all received actors:");
        // Only senders this client received something from appear; a sender with no delivered RPCs
        // is never listed.
        foreach (var (player, _) in _received)
            PrintMissingSoFar(player);

        Debug.LogError("[PhotonDebug] Summary complete.");

        _isSending = false;
        _sendRoutine = null;
    }

    [PunRPC]
    private void RPC_StressMessage(int senderActor, int messageIndex)
    {
        // Indexes are sent as 1..totalMessages
        if (messageIndex < 1 || messageIndex > totalMessages)
            return;

        // Init dictionaries for the sender if first time
        if (!_received.ContainsKey(senderActor))
            _received[senderActor] = new HashSet<int>();

        var set = _received[senderActor];
        set.Add(messageIndex);

        // Print missing indexes for this actor so far
        if (set.Count % 100 == 0)
            PrintMissingSoFar(senderActor);

        // Last expected RPC → final missing report
        if (messageIndex == totalMessages && !_completed.ContainsKey(senderActor))
        {
            _completed[senderActor] = true;

            Debug.Log($"[PhotonDebug] Received FINAL message from Player {senderActor}. Final check:");
            PrintMissingSoFar(senderActor);
        }
    }

    /// <summary>
    /// Scans the set for its highest index, then lists every index from 1 up to it that is absent.
    /// For example, {1, 2, 4, 5} gives max 5 and reports 3 missing. Losses after the highest
    /// received index are not counted.
    /// </summary>
    private void PrintMissingSoFar(int actor)
    {
        if (!_received.TryGetValue(actor, out var set))
            return;

        // Max index seen so far
        var max = 0;
        foreach (var v in set)
            if (v > max)
                max = v;

        // Build list of missing indexes 
        var missing = new List<int>();
        for (var i = 1; i <= max; i++)
            if (!set.Contains(i))
                missing.Add(i);

        if (missing.Count == 0)
        {
            // Here set.Count equals max, since every index up to max is present.
            Debug.LogError($"[PhotonDebug] Player {actor}: 0 missing so far (received {set.Count}/{max})");
            return;
        }

        Debug.LogError(
            $"[PhotonDebug] Player {actor}: Missing {missing.Count} so far → {string.Join(", ", missing)}");
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        Debug.Log($"[PhotonDebug] Player left: {otherPlayer.ActorNumber}");
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        Debug.Log($"[PhotonDebug] Player joined: {newPlayer.ActorNumber}");
    }
}
