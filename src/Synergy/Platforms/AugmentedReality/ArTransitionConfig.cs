/*
 * Holds how an AR transition animates: whether only one direction runs, and whether the in and out
 * parts animate. Values start at None and false and change only through the setters.
 */
namespace Synergy.Platforms.AugmentedReality
{
    public class ArTransitionConfig
    {
        public SingleTransitionOnly SingleTransition { get; private set; } = SingleTransitionOnly.None;
        public bool AnimateIn { get; private set; }
        public bool AnimateOut { get; private set; }

        public enum SingleTransitionOnly
        {
            None,
            OnlTransitionIn,
            OnlyTransitionOut
        }

        public void SetSingleTransitionOnly(SingleTransitionOnly transition) => SingleTransition = transition;

        public void SetAnimateIn(bool animateIn) => AnimateIn = animateIn;

        public void SetAnimateOut(bool animateOut) => AnimateOut = animateOut;
    }
}
