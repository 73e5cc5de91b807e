using UnityEngine;


namespace Synergy.StateManager.Examples
{
    // Example script showing how to use Synergy State Manager

    // Attach & wire up this script in the scene as appropriate.
	public class ExampleInitializer : MonoBehaviour
	{
        [SerializeField] ExamplePublisher _publisher;
        [SerializeField] ExampleSubscriber _subscriber;

        void Start()
        {
            // The publisher goes first so its state is set and published before the subscriber
            // looks it up.
            _publisher.Init();
            _subscriber.Init(_publisher);
        }
    }
}
