/*
 * Behaviour actions that turn the brain's navigation data (`nav.targetPos`, `nav.sourcePos`,
 * waypoints) into controller input on each call. Each action's `Update` first runs `base.Update`,
 * then writes `controls.input.h`/`v` or key states. `KeepDistance` chooses among `DropPlatform`,
 * `Climb` and `Jump` by name through `brain.DoAction`, `AvoidObstacles` triggers `Jump`, and
 * `Climb` falls back to `Jump` when no ladder lies on the route. `Jump` keeps timing state between
 * calls and treats a gap of more than 0.15 s as the start of a new jump. `FollowMouse` is a
 * decision with fixed priority that navigates toward the mouse and aims at it.
 */
using UnityEngine;
using System.Linq;
using DarkRift;
using DarkRift.Client;
using DarkRift.Server;
using MovementEffects;
using CodeStage.AntiCheat.ObscuredTypes;

namespace CommonDecisions
{
    // Basic Navigation
    public class Direct : StandardBrain.DataAction
    {

        /// <summary>
        /// Dead zone in world units: inside it `h` stays 0, so the character does not jitter back
        /// and forth around the target's x.
        /// </summary>
        public float tolerance = 0.1f;

        public Direct(StandardBrain brain) : base(brain)
        {

        }

        public override void Update()
        {
            base.Update();

            float dx = brain.nav.targetPos.x - globals.pos.x;

            // `h` is cleared before each decision, so a direction from a previous call never
            // carries over.
            controls.input.h = 0;

            if (Mathf.Abs(dx) > tolerance)
            {
                // Example: target x 5.0 and position 4.8 give dx 0.2, which is more than 0.1, so
                // `h` = 1.
                controls.input.h = (brain.nav.targetPos.x > globals.pos.x) ? 1 : -1;
            }
        }
    }

    // Move away from target else move towards target
    public class KeepDistance : StandardBrain.DataAction
    {
        /// <summary>
        /// Half-width of the band around `nav.keepDistance` in which no horizontal input is given.
        /// </summary>
        public float tolerance = 0.1f;

        public KeepDistance(StandardBrain brain) : base(brain)
        {

        }
        float topBlockedElapsed = 0;
        public override void Update()
        {
            base.Update();

            float dx = brain.nav.targetPos.x - globals.pos.x;
            controls.input.h = 0;


            // Example: with keepDistance 3 and tolerance 0.1, |dx| = 4 moves toward the target,
            // |dx| = 2 moves away from it, and |dx| between 2.9 and 3.1 leaves `h` at 0.
            if (Mathf.Abs(dx) > brain.nav.keepDistance + tolerance)
            {
                controls.input.h = (dx > 0) ? 1 : -1;
            }
            else if (Mathf.Abs(dx) < brain.nav.keepDistance - tolerance)
            {
                controls.input.h = (dx < 0) ? 1 : -1;
            }
            // A zero `ladderPos` means no ladder; any nonzero position counts as a ladder being
            // available.
            bool canLadder = globals.ladderPos.sqrMagnitude > 0;
            float dyt = Mathf.Abs(brain.nav.targetPos.y - globals.pos.y);
            float dyl = Mathf.Abs(globals.ladderPos.y - globals.pos.y);


            // Dropping is tested first, so when the target is more than 2 units below and the
            // character is on a platform, it wins over climbing and jumping.
            if (globals.IsOnPlatform() && brain.nav.targetPos.y + 2 < globals.pos.y)
            {
                brain.DoAction("DropPlatform");
            }
            //if feel like climbing 
            else if ((canLadder || globals.IsClimbing()) && dyt > .5f
                && (globals.IsClimbing() || (dyl < 2f && globals.IsGrounded())))
            {
                // Reached only when the vertical gap is over 0.5 and the character is either
                // already climbing or grounded within 2 units vertically of a ladder.
                brain.DoAction("Climb");
            }
            //if feel like jumping
            else if ((!globals.IsClimbing() && !globals.isLow && !globals.IsHeadBumping() && brain.nav.targetPos.y - globals.pos.y > brain.nav.keepDistance + tolerance) || globals.IsWallRunning())
            {
                // Jumps when the target is higher than keepDistance + tolerance with nothing
                // overhead; wall running triggers a jump regardless of the target.
                brain.DoAction("Jump");
            }
        }
    }

    // Avoid obstacles (block/pit/cliff) while in range of target
    public class AvoidObstacles : StandardBrain.DataAction
    {

        public AvoidObstacles(StandardBrain brain) : base(brain)
        {
        }

        public override void Update()
        {
            base.Update();

            // Low clearance takes precedence: the character crouches instead of trying to jump a
            // block.
            if (globals.isLow)
            {
                controls.SetKey(InputCode.Crouch, true);
            }
            else if (globals.isBlocked && !globals.IsClimbing() && !globals.IsHeadBumping())
            {
                brain.DoAction("Jump");
            }
        }
    }

    // Then, jump as needed
    public class Jump : StandardBrain.DataAction
    {

        /// <summary>
        /// Jump time built up in `fixedDeltaTime` steps; 0 means no jump is in progress.
        /// </summary>
        float jumpElapsed = 0;
        Vector2 initPos;
        bool useJets;
        /// <summary>
        /// `Time.time` of the latest `Update`, used to detect that the action stopped being called.
        /// </summary>
        float lastUsedTime = 0;
        float lastUpVel = 0;
        /// <summary>
        /// Point that `dx`/`dy` are measured against; it is recomputed at the start of each jump
        /// and locked to the target while charging.
        /// </summary>
        Vector2 jumpStart = new Vector2(0, 0);
        public Vector2 actualVelocity;
        /// <summary>
        /// Previous body position; `actualVelocity` is the displacement between calls, not units
        /// per second.
        /// </summary>
        Vector2 lastPos = new Vector2(0, 0);

        public Jump(StandardBrain brain) : base(brain)
        {
        }

        protected override void Init()
        {
            base.Init();
            // Without a `GostekMovement` component, `useJets` stays false, and `gotJets` below is
            // then always true.
            if (controls.GetComponent<GostekMovement>())
                useJets = controls.GetComponent<GostekMovement>().jetsAllowed;
        }

        public override void Update()
        {
            base.Update();


            //jeżeli nie skakało przez 0.15 sekundy, to wyzeruj
            if (Time.time - lastUsedTime > 0.15f)
            {
                // A pause of more than 0.15 s between calls starts a fresh sequence: the charge is
                // reset and `jumpStart` is rebuilt.
                jumpElapsed = 0;

                //jeżeli jest źródło za mną a target przede mną albo na odwrót, to jumpStart ma być na poziomie źródła.
                if ((brain.nav.targetPos.x > brain.nav.sourcePos.x && globals.pos.x < brain.nav.sourcePos.x) || (brain.nav.targetPos.x < brain.nav.sourcePos.x && globals.pos.x > brain.nav.sourcePos.x))
                {
                    // Example: source x 0, target x 10, position x −2: the character is behind the
                    // source, so `jumpStart` x is 0 rather than −2.
                    jumpStart = new Vector2(brain.nav.sourcePos.x, brain.nav.targetPos.y);
                }
                //w przeciwnym wypadku jumpStart ma być na poziomie mnie.
                else
                {
                    jumpStart = new Vector2(globals.pos.x, brain.nav.targetPos.y);
                }
            }
            // A visible target overrides the computed `jumpStart` on every call.
            if (globals.seesTarget)
                jumpStart = (Vector2)brain.nav.targetPos;
            // Stamped on every call, so the 0.15 s reset only fires after the action has been
            // skipped.
            lastUsedTime = Time.time;

            float dx = jumpStart.x - globals.pos.x;
            float dy = jumpStart.y - globals.pos.y;

            // On the first call `lastPos` is (0,0), so this holds the whole position once.
            actualVelocity = globals.body.position - lastPos;
            lastPos = globals.body.position;
            bool gotJets = globals.HasJets() || !useJets;

            //jeżeli jestem w powietrzu 
            if (jumpElapsed > 0 && dy > -2 && globals.IsGrounded() == false && gotJets && !globals.isLow && !globals.topBlocked
                      && brain.nav.targetWaypoint && brain.nav.currentWaypoint && brain.nav.targetWaypoint.transform.position.y > brain.nav.currentWaypoint.transform.position.y
                      && brain.nav.targetWaypoint && !brain.nav.targetWaypoint.p.grounded)
            {
                // Jets are used mid-air only while climbing toward a higher waypoint that is not
                // on the ground, and while `jumpStart` is no more than 2 units below.
                controls.SetKey(InputCode.Jets, true);
                if (Mathf.Abs(dx) < 2)
                {
                    controls.input.h = dx > 0 ? 1 : -1;
                }
            }

            //jeżeli nie skakałeś, jesteś przy krawędzi i target jest pod tobą, to skocz w jego stronę
            if (jumpElapsed <= 0 && globals.isCliff && dy > 0)
            {
                // With the jump target less than 3 units up, the character jumps toward it; if it
                // is higher and horizontally within 3 units, the character steps away to gain
                // room.
                if (dy < 3)
                {
                    controls.input.h = dx > 0 ? 1 : -1;
                    controls.SetKey(InputCode.Jump, true);
                }
                else if (Mathf.Abs(dx) < 3)
                {
                    controls.input.h = dx < 0 ? 1 : -1;
                }
            }
            else if (jumpElapsed <= 0 && Mathf.Abs(dx) > 1.1f && !globals.IsNearWall() && Mathf.Abs(actualVelocity.x) > .1f)
            {
                // Keeps walking toward a point more than 1.1 units away while actually moving and
                // not against a wall.
                controls.input.h = dx > 0 ? 1 : -1;
            }
            else if (!globals.isLow && !globals.IsHeadBumping() && gotJets)
            {
                // Height threshold in units; jets also use 60% of it (1.2) as the minimum distance
                // above ground.
                float minHeight = 2;
                // True when the horizontal displacement points toward `jumpStart`.
                bool inWayOfTarget = (dx > 0 && actualVelocity.x > 0) || (dx < 0 && actualVelocity.x < 0);
                bool reachable = Mathf.Abs(dx) < 5;

                //jeżeli do platformy mam mniej niż 2m a nad platformą mam 2m to nie ruszaj się na boki.
                if (globals.GetDistanceToGround() < minHeight && dy > minHeight && !inWayOfTarget | reachable && globals.seesTarget == false)
                {
                    controls.input.h = 0;
                }

                //zacznij skakać jeżeli poruszasz się w stronę targetu albo stoisz w miejscu i nie masz na czym stać.
                if ((!reachable & inWayOfTarget || Mathf.Abs(actualVelocity.x) < 0.1f) && (globals.HasEnoughJets() || !useJets))
                {
                    // The charge grows one fixed step per qualifying call, and the aim locks onto
                    // the target.
                    jumpElapsed += Time.fixedDeltaTime;
                    jumpStart = (Vector2)brain.nav.targetPos;
                }
                //(W przeciwnym wypadku) daj inputa h na 0.
                else if(!globals.seesTarget)//jeżeli widzisz target, to nie stawaj w miejscu, tylko do niego idź!
                {
                    // Not charging and not seeing the target: the character stops rather than
                    // walking away.
                    controls.input.h = 0;
                }

                // After one step the charge equals `fixedDeltaTime` and is not greater, so the key
                // is pressed only from the second consecutive charging call.
                if (jumpElapsed > Time.fixedDeltaTime)
                {
                    controls.SetKey(InputCode.Jump, true);

                    //jeżeli używamy jetsów, jesteśmy wysoko nad ziemią i target jest w stronę w którą się poruszamy.
                    if (useJets && globals.GetDistanceToGround() > minHeight * 0.6f && dy > -1.5 && inWayOfTarget)
                    {
                        lastUpVel = globals.body.velocity.y;
                        controls.SetKey(InputCode.Jets, true);

                        //po 0.3 sekundy skakania spadaj w opp. stronę do tej w którą idziesz.
                        if(jumpElapsed >= 0.3f && jumpElapsed < 1f && actualVelocity.y >= 0 && actualVelocity.y < 0.1f)
                        {
                            // Example: a charge of 0.5 s with vertical displacement 0.05 (stalled
                            // near the top) reverses `h` away from `jumpStart`.
                            controls.input.h = dx > 0 ? -1 : 1;
                        }

                        //jeżeli blokujesz wyżej, to przestań używać jetsów!
                        if (globals.topBlocked)
                        {
                            // Cancels the jets set earlier in the same call when the way up is
                            // blocked.
                            controls.SetKey(InputCode.Jets, false);
                        }
                    }
                }
            }
            //idź w stronę targetu jak nie masz nic do roboty.
            else if (jumpElapsed > 0.1f)
            {
                // Steers toward `jumpStart` while the charge decays by one step per call.
                controls.input.h = dx > 0 ? 1 : -1;


                if (jumpElapsed > 0f)
                {
                    jumpElapsed -= Time.fixedDeltaTime;
                }
            }

            // After more than 2 s of charge, landing clears the state.
            if (jumpElapsed > 2f && globals.isGrounded)
            {
                jumpElapsed = 0f;
            }
        }
    }

    // Then, climb as needed
    public class Climb : StandardBrain.DataAction
    {

        public float tolerance = 0.1f;

        public Climb(StandardBrain brain) : base(brain)
        {
        }

        public override void Update()
        {
            base.Update();

            float dx = brain.nav.targetPos.x - globals.pos.x;
            float dy = brain.nav.targetPos.y - globals.pos.y;

            // A ladder is used only if its x lies between the source and target x; the bounds are
            // checked in both orders.
            bool usingLadder = (globals.ladderPos.sqrMagnitude > 0) && ((Maths.IsWithin(globals.ladderPos.x, brain.nav.sourcePos.x, brain.nav.targetPos.x) || (Maths.IsWithin(globals.ladderPos.x, brain.nav.targetPos.x, brain.nav.sourcePos.x))));

            if (usingLadder)
            {
                // Horizontal steering then aims at the ladder, not the target.
                dx = globals.ladderPos.x - globals.pos.x;
            }

            controls.input.v = controls.input.h = 0;

            if (dy > 0 && Mathf.Abs(dx) > tolerance)
            {
                controls.input.h = (dx > 0) ? 1 : -1;
            }

            if (dy <= 0)
            {
                // With the target level or below, `h` points at the target itself, ignoring the
                // ladder.
                controls.input.h = (brain.nav.targetPos.x - globals.pos.x) > 0 ? 1 : -1;
            }

            if (globals.isGrounded == false && globals.IsClimbing())
            {
                Vector2 bodyvel = globals.body.velocity;
                bodyvel.x *= 0.9f;
                // Airborne while climbing, horizontal speed drops by 10% per call to keep the body
                // on the ladder.
                globals.body.velocity = bodyvel;
            }

            // Up when the target is above, down otherwise, including dy 0.
            controls.input.v = (dy > 0) ? 1 : -1;

            if (dy > -0.5f)
            {
                if (usingLadder)
                {
                    // Within half the ladder's width of its x.
                    if (Mathf.Abs(dx) <= globals.ladderSize.x * 0.5f)
                    {
                        if (Mathf.Abs(dy) > tolerance && globals.pos.y < globals.ladderPos.y + globals.ladderSize.y * 0.98f)
                        {
                            // Sideways input is held at 0 below 98% of the ladder's height above
                            // `ladderPos.y`, so the character does not step off while climbing.
                            controls.input.h = 0;
                        }

                        controls.SetKey(InputCode.Jump, true);
                    }
                }
                else
                {
                    // With no ladder on the route, climbing is left to `Jump`.
                    brain.DoAction("Jump");
                }
            }
        }
    }

    // Drop off the platform
    public class DropPlatform : StandardBrain.DataAction
    {

        /// <summary>
        /// Accumulated fixed steps; it drives the crouch pulse timing.
        /// </summary>
        float elapsed = 0;

        public DropPlatform(StandardBrain brain) : base(brain)
        {
        }

        protected override void Init()
        {
            base.Init();
        }

        public override void Update()
        {
            base.Update();

            // Example: with a 0.02 step, elapsed values 0, 0.02 and 0.04 crouch and 0.06 and 0.08
            // release, giving a repeating 0.1 s press-release pulse.
            if (Mathf.Repeat(elapsed, 0.1f) < 0.05f)
            {
                controls.input.h = 0;
                controls.SetKey(InputCode.Crouch, true);
            }
            else
            {
                controls.SetKey(InputCode.Crouch, false);
            }

            elapsed += Time.fixedDeltaTime;
        }
    }

    public class FollowMouse : StandardDecision
    {
        
        /// <summary>
        /// A single navigator built in the constructor on the "Ground" layer and reused by every
        /// `Do`.
        /// </summary>
        Navigate nav;
        public FollowMouse(StandardBrain decisions) : base(decisions) 
        {
            nav = new StandardNavigate(1, 100, 1, 1, 4, LayerMask.NameToLayer("Ground"));
        }

        public override float CalculatePriority()
        {
           // Constant priority, independent of game state.
           return 1;
        }
        public override void Start()
        {
            base.Start();
        }
        public override bool Do()
        {
            base.Do();
            Vector2 pos = Helper.GetMousePosWorld();
            // Re-targets the mouse world position on every call.
            brain.Nav(nav, pos, null, .5f);
            controls.input.aimWorld = pos;
            // Always reports that it acted.
            return true;
        }
        

        
    }
}
