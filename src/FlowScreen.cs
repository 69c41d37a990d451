/*
 * One screen in a sequence driven by FlowScreens. BeginTransition plays the start animation,
 * records the start time and raises BeginTransitionEnded after GetTransitionSecs. EndTransition
 * plays the end animation and deactivates the object after the same delay, raising
 * EndTransitionEnded. In between, Update maps Space, Enter and Escape to skip, confirm and back,
 * and can advance by itself after endAfterSecs; NextScreen and BackScreen pass the target name to
 * FlowScreens.ShowScreen. timeStarted and endTransitionStarted keep a screen from beginning or
 * ending twice.
 */
using UnityEngine;
using UnityEngine.Events;
using UberAudio;

[RequireComponent(typeof(Animator))]
[DisallowMultipleComponent]
public class FlowScreen : MonoBehaviour
{
    public bool skippable;
    public bool confirmable;
    public bool backable;
    public float transitionSecs = 1;
    public float animationSpeed = 1;
    public string startAnimation = "Start";
    public string endAnimation = "End";
    [Space(10)]
    public string nextScreen;
    public string backScreen;
    [Space(10)]
    public float endAfterSecs;
    [HideInInspector]
    public bool endTransitionStarted;
    [HideInInspector]
    public float timeStarted;
    protected Animator animator;
    [HideInInspector]
    public FlowScreens screens;
    [HideInInspector]
    public UnityEvent BeginTransitionStarted;
    [HideInInspector]
    public UnityEvent BeginTransitionEnded;
    [HideInInspector]
    public UnityEvent EndTransitionEnded;

    protected virtual void Start()
    {
        BeginTransitionStarted = new UnityEvent();
        BeginTransitionEnded = new UnityEvent();
        EndTransitionEnded = new UnityEvent();
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void Awake()
    {
        animator = GetComponent<Animator>();
    }

    protected virtual void Update()
    {
        if (endTransitionStarted)
        {
            return;
        }
        else if (Time.time - timeStarted < 0.4f)
        {
            return;
        }

        animator.speed = animationSpeed;

        if (skippable && Input.GetKeyDown(KeyCode.Space))
        {
            PlaySoundEvent("Minus");
            animator.speed = 2;
            NextScreen();
            return;
        }
        else if (endAfterSecs > 0 && Time.time - timeStarted > endAfterSecs)
        {
            NextScreen();
        }

        if (confirmable)
        {
            if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
            {
                PlaySoundEvent("Plus");
                NextScreen();
            }
        }

        if (backable && Input.GetKeyDown(KeyCode.Escape))
        {
            PlaySoundEvent("Back");
            BackScreen();
        }
    }

    public void NextScreen()
    {
        if (endTransitionStarted)
        {
            return;
        }

        screens.ShowScreen(nextScreen);
        // The tutorial's last screen (it leads nowhere) confirmed ends the tutorial; the INI keeps it.
        Global.TutorialDone |= string.IsNullOrEmpty(nextScreen);
        endAfterSecs = 0;
    }

    public void BackScreen()
    {
        if (endTransitionStarted)
        {
            return;
        }

        screens.ShowScreen(backScreen);
        endAfterSecs = 0;
    }

    public virtual void BeginTransition()
    {
        // Animate
        if (timeStarted > 0)
        {
            // A screen that has begun can't begin again until EndTransition resets timeStarted to
            // 0.
            return;
        }

        if (animator && animator.runtimeAnimatorController)
        {
            animator.Play(startAnimation);
        }

        timeStarted = Time.time;
        BeginTransitionStarted.Invoke();
        // Example: transitionSecs 1 and animationSpeed 2 give a 2 s delay, since the two are
        // multiplied.
        Invoke("BeginEnded", GetTransitionSecs());
        // Clears the flag a previous EndTransition set, so Update handles input again.
        endTransitionStarted = false;
    }

    /// <summary>
    /// Called by name through Invoke, so renaming it breaks the call.
    /// </summary>
    [Beebyte.Obfuscator.SkipRenameAttribute]
    void BeginEnded()
    {
        BeginTransitionEnded.Invoke();
    }

    public virtual void EndTransition()
    {
        if (endTransitionStarted)
        {
            return;
        }

        if (animator && animator.runtimeAnimatorController)
        {
            animator.Play(endAnimation);
        }

        Invoke("Disable", GetTransitionSecs());
        endTransitionStarted = true;
        timeStarted = 0;
    }

    /// <summary>
    /// Also called by name through Invoke.
    /// </summary>
    [Beebyte.Obfuscator.SkipRenameAttribute]
    void Disable()
    {
        // A screen that is already hidden raises no EndTransitionEnded.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }
        EndTransitionEnded.Invoke();
        gameObject.SetActive(false);
    }

    public float GetTransitionSecs()
    {
        return transitionSecs * animationSpeed;
    }

    [Beebyte.Obfuscator.SkipRenameAttribute]
    public void PlaySoundEvent(string name)
    {
        AudioManager.Instance.Play(name, null, true);
    }
}
