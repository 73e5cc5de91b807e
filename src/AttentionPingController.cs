/*
 * Places an attention ping that either follows the owning player's camera across the floor or
 * turns to face the viewer, and hides its beacon child once its animation has ended.
 * RunLocalBehaviour marks the instance as owned, samples the floor height under the camera once
 * and stores a callback. Update then keeps the ping at the camera's x/z at that height until the
 * animator's current layer-0 state has played past its end, fires the callback once and stops
 * following. Instances that are not owned, or have finished, rotate each frame to face the camera
 * on the horizontal plane.
 */
using System;
using UnityEngine;

public class AttentionPingController : MonoBehaviour
{
    /// <summary>
    /// Floor height used when the downward raycast finds no surface.
    /// </summary>
    private float _defaultHeight = -1.5f;
    private Animator _animator;
    private Transform _cameraMain;

    private float _startYHeight;
    private bool _iOwnThis = false;
    private bool _running = false;

    private Action<GameObject> _finishedRunning;
    public GameObject attentionBeaconChild;
    private bool _readyToBeDestroyed = false; // child is disabled and set for removal

    void Awake()
    {
        _animator = GetComponent<Animator>();
        // Camera.main is read only here, so a main camera must exist when this object wakes.
        _cameraMain = Camera.main.transform;
    }

    private void CheckIfNeedDestroy(BelvoTo.ContentSystem.ContentSpace obj)
    {
        if (_readyToBeDestroyed == true && _iOwnThis == true)
        {
            Destroy(gameObject);
        }
    }

    public void RunLocalBehaviour(Action<GameObject> finishedRunning)
    {
        // Sampled only here, so later changes in camera height never move the ping up or down.
        _startYHeight = RaycastFloor();
        _iOwnThis = true;
        _running = true;
        _finishedRunning = finishedRunning;
    }

    void Update()
    {
        if (_iOwnThis && _running)
        {
            if (AnimatorIsFinished())
            {
                // Cleared before the invoke so the callback fires only once; MovePingBody still
                // runs in this same frame.
                _running = false;
                _finishedRunning?.Invoke(gameObject);
            }

            MovePingBody();
        }
        else
        {
            faceUser();
        }

        // Runs for owned and non-owned pings alike, and repeats every frame once the animation has
        // ended.
        if (AnimatorIsFinished())
        {
            attentionBeaconChild.SetActive(false);
            _readyToBeDestroyed = true;
        }

    }

    private bool AnimatorIsFinished()
    {
        // A normalizedTime above 1 means the state has played past one full length; a running
        // transition does not count as finished.
        return _animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 1 && !_animator.IsInTransition(0);
    }
    private void MovePingBody()
    {
        Vector3 newPosition = new Vector3(_cameraMain.position.x, _startYHeight, _cameraMain.position.z);

        transform.position = newPosition;
    }

    private void faceUser()
    {
        Vector3 selfPos = transform.position;
        Vector3 targetPos = _cameraMain.position;
        // Zeroing both heights keeps the rotation to yaw only; the ping's forward axis points from
        // the camera toward the ping.
        selfPos.y = 0;
        targetPos.y = 0;

        Quaternion lookRotation = Quaternion.LookRotation(selfPos - targetPos, Vector3.up);
        transform.rotation = lookRotation;
    }

    private float RaycastFloor()
    {
        RaycastHit hit;
        // Casts at most 10 units straight down from the camera and hits only the "TeleportSurface"
        // layer.
        if (Physics.Raycast(_cameraMain.transform.position, Vector3.down, out hit, 10f, 1 << LayerMask.NameToLayer("TeleportSurface")))
        {
            return hit.point.y;
        }

        return _defaultHeight;
    }
}
