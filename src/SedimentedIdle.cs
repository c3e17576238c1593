using System;
using UnityEngine;

namespace Sedimented
{
    // Procedural motion for her bind-pose skeleton: breathing, a tilting hip, a
    // hip-swing afterthought on the skirt, secondary swing on the streamers and
    // hair bun, and the right arm carrying the tetsu. No baked animation, no
    // root motion - the root is the controller's to manage.
    //
    // While attackTime runs, a keyframed swipe of the right arm, chest, spine
    // and hips is blended over the idle pose.
    public class SedimentedIdle : MonoBehaviour
    {
        private Transform hips, spine, chest, head;
        private Transform bun, skirt1, skirt2, skirt3;
        private Transform upperR, lowerR, handR, fan;
        private Transform upperL, lowerL;
        private Transform streamer1, streamer2;
        private float t;
        public bool frozen;
        public float walk;
        // true while she's being shot: the arms sink without stopping the clip.
        public bool stunned;
        // 0 standing, 1 slumped (0.4s down, 1.4s back up)
        private float slump;
        /// <summary>
        /// The previous frame's stun state. It detects the frames where stun starts or ends.
        /// </summary>
        private bool wasStunned;
        // seconds since the stun wore off - the way back up is eased, not linear
        private float recover;
        private const float RecoverSeconds = 1.4f;

        // Seconds into the current swipe; negative when there is none.
        public float attackTime = -1f;

        public const float SwipeLength = 1.3f;

        private struct Key
        {
            public float t;
            public Vector3 chest, spine, hips;
            public Vector3 upper, lower, hand, head;
        }

        /// <summary>
        /// Keys must rise in t, starting at 0 and ending at SwipeLength. Sample walks them in order
        /// and returns zero past the last one.
        /// </summary>
        private static readonly Key[] Swipe =
        {
            // rest
            new Key { t = 0.00f },
            // wind-up: arm folds across the body, chest wound up left
            new Key
            {
                t = 0.42f,
                chest = new Vector3(-12f, 28f, 0f),
                spine = new Vector3(-4f, 10f, 0f),
                hips = new Vector3(0f, 6f, 0f),
                upper = new Vector3(40f, 0f, 75f),
                lower = new Vector3(-20f, 0f, 0f),
                hand = new Vector3(-20f, 0f, 0f),
                head = new Vector3(-5f, -20f, 0f),
            },
            // STRIKE: out to the side and up, chest whipped right, leaning away
            new Key
            {
                t = 0.58f,
                chest = new Vector3(28f, -8f, 0f),
                spine = new Vector3(10f, -4f, 0f),
                hips = new Vector3(4f, -4f, 0f),
                upper = new Vector3(-25f, 0f, 20f),
                lower = new Vector3(120f, 0f, 0f),
                hand = new Vector3(10f, 0f, 0f),
                head = new Vector3(15f, 5f, 0f),
            },
            // drag across the front of the body to the cast position
            new Key
            {
                t = 0.74f,
                chest = new Vector3(38f, -36f, 0f),
                spine = new Vector3(14f, -12f, 0f),
                hips = new Vector3(6f, -8f, 0f),
                upper = new Vector3(-62f, 0f, -42f),
                lower = new Vector3(150f, 0f, 0f),
                hand = new Vector3(25f, 0f, 0f),
                head = new Vector3(20f, 15f, 0f),
            },
            // the-cast: right arm bent inward across the body, tetsu held forward
            new Key
            {
                t = 0.92f,
                chest = new Vector3(22f, -30f, 0f),
                spine = new Vector3(8f, -10f, 0f),
                hips = new Vector3(3f, -6f, 0f),
                upper = new Vector3(-40f, 0f, -30f),
                lower = new Vector3(110f, 0f, 0f),
                hand = new Vector3(10f, 0f, 0f),
                head = new Vector3(10f, 10f, 0f),
            },
            // back to rest
            new Key { t = SwipeLength },
        };

        /// <summary>
        /// Smoothstep. The clamp holds the ends, so inputs outside 0..1 return 0 or 1.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Eases between the two keys around t. For t below 0, the first segment's weight clamps to
        /// 0, which gives the rest key. Mathf.Max guards against keys with equal t.
        /// </summary>
        private static Vector3 Sample(float t, Func<Key, Vector3> pick)
        {
            for (int i = 0; i < Swipe.Length - 1; i++)
            {
                if (t > Swipe[i + 1].t)
                {
                    continue;
                }
                float k = Smooth((t - Swipe[i].t) / Mathf.Max(0.0001f, Swipe[i + 1].t - Swipe[i].t));
                return Vector3.Lerp(pick(Swipe[i]), pick(Swipe[i + 1]), k);
            }
            return Vector3.zero;
        }

        // Blend a bone from its idle pose to the swipe's, by w (0 idle .. 1 swipe).
        private static void Blend(Transform b, Vector3 idle, Vector3 pose, float w)
        {
            if (b != null)
            {
                b.localRotation = Quaternion.Slerp(Quaternion.Euler(idle), Quaternion.Euler(pose), w);
            }
        }

        void Start()
        {
            hips = Find("Hips");
            spine = Find("Spine");
            chest = Find("Chest");
            head = Find("Head");
            bun = Find("HairBun");
            skirt1 = Find("Skirt_1");
            skirt2 = Find("Skirt_2");
            skirt3 = Find("Skirt_3");
            upperR = Find("UpperArm_R");
            lowerR = Find("LowerArm_R");
            handR = Find("Hand_R");
            fan = Find("Fan");
            upperL = Find("UpperArm_L");
            lowerL = Find("LowerArm_L");
            streamer1 = Find("Streamer_1");
            streamer2 = Find("Streamer_2");
            // A random phase keeps several of her from breathing in step.
            t = UnityEngine.Random.Range(0f, 10f);
        }

        /// <summary>
        /// Searches inactive children too and returns the first name match. A missing bone gives
        /// null, and Rot, Blend and Over all skip null.
        /// </summary>
        private Transform Find(string n)
        {
            foreach (var tr in GetComponentsInChildren<Transform>(true))
            {
                if (tr.name == n)
                {
                    return tr;
                }
            }
            Plugin.Log.LogWarning("bone not found: " + n);
            return null;
        }

        private static void Rot(Transform b, float x, float y, float z)
        {
            if (b != null)
            {
                b.localRotation = Quaternion.Euler(x, y, z);
            }
        }

        void Update()
        {
            // Frozen skips the slump too, so the bones hold the last pose they were given.
            if (frozen)
            {
                return;
            }
            // Walking speeds up the clock: walk = 1 runs it 2.5 times as fast.
            t += Time.deltaTime * (1f + walk * 1.5f);
            float breathe = Mathf.Sin(t * 1.1f) * (1f + walk * 1.2f);
            float sway = Mathf.Sin(t * 1.7f);

            // The swipe, faded in and out at both ends of attackTime.
            float a = attackTime;
            float swipe = 0f;
            if (a >= 0f && a <= SwipeLength)
            {
                // The swipe fades in over the first 0.12 s and out over the last 0.3 s. At a =
                // 0.06, Smooth(0.5) gives a weight of 0.5.
                swipe = Smooth(a / 0.12f) * Smooth((SwipeLength - a) / 0.3f);
            }

            // A tilting hip shifts the weight: the skirt swings a beat later.
            Blend(hips, new Vector3(0f, 0f, breathe * 2.5f), Sample(a, k => k.hips), swipe);
            Rot(skirt1, 0f, 0f, -breathe * 1.5f);
            Rot(skirt2, 0f, 0f, -Mathf.Sin(t * 1.1f - 0.5f) * 1.5f);
            Rot(skirt3, 0f, 0f, -Mathf.Sin(t * 1.1f - 1f) * 1.0f);

            Blend(spine, new Vector3(sway * 1.0f, 0f, -breathe * 1.0f), Sample(a, k => k.spine), swipe);
            Blend(chest, new Vector3(sway * 1.5f, 0f, 0f), Sample(a, k => k.chest), swipe);
            Blend(head, new Vector3(Mathf.Sin(t * 0.7f) * 3f, Mathf.Sin(t * 0.45f) * 10f, -breathe * 2f),
                Sample(a, k => k.head), swipe);

            Rot(bun, 0f, 0f, Mathf.Sin(t * 1.1f - 0.6f) * 3f);

            // The right arm carries the tetsu; the hand tip drags.
            float drag = Mathf.Sin(t * 4.5f) * 6f;
            Blend(upperR, new Vector3(Mathf.Sin(t * 0.9f) * 3f, 0f, Mathf.Sin(t * 0.6f) * 3f),
                Sample(a, k => k.upper), swipe);
            Blend(lowerR, new Vector3(0f, 0f, Mathf.Sin(t * 0.9f + 1f) * 4f),
                Sample(a, k => k.lower), swipe);
            Blend(handR, new Vector3(drag, 0f, drag * 0.5f), Sample(a, k => k.hand), swipe);
            Rot(fan, 0f, Mathf.Sin(t * 4.5f + 0.4f) * 5f, 0f);

            // Streamers and the left arm keep their own swing.
            Rot(streamer1, Mathf.Sin(t * 2.3f) * 6f, 0f, Mathf.Sin(t * 1.9f) * 5f);
            Rot(streamer2, Mathf.Sin(t * 2.3f - 0.7f) * 8f, 0f, Mathf.Sin(t * 1.9f - 0.6f) * 7f);
            Rot(upperL, 0f, 0f, sway * 1.5f);
            Rot(lowerL, Mathf.Sin(t * 0.8f) * 2f, 0f, 0f);

            // 0 standing, 1 fully slumped
            if (stunned && !wasStunned)
                Plugin.Log.LogInfo("stun: slump begins (slump " + slump.ToString("0.00") + ")");
            // recover resets only when stun ends. It stays where it was for the whole slump.
            if (!stunned && wasStunned)
            {
                recover = 0f;
                Plugin.Log.LogInfo("stun: over, standing up from slump " + slump.ToString("0.00"));
            }
            wasStunned = stunned;

            if (stunned)
                slump = Mathf.MoveTowards(slump, 1f, Time.deltaTime * 2.5f);  // 0.4s down
            else if (slump > 0f)
            {
                // 1.4s back up: eased out, so she doesn't ping-pong into it.
                recover += Time.deltaTime;
                // Min means the slump only ever goes down. At recover 0.7, the curve gives 1 -
                // Smooth(0.5) = 0.5. A partial slump holds until the curve falls below it.
                slump = Mathf.Min(slump, 1f - Smooth(recover / RecoverSeconds));
                if (slump <= 0.001f)
                {
                    slump = 0f;
                    Plugin.Log.LogInfo("stun: upright after " + recover.ToString("0.00") + " s");
                }
            }
            // Nothing after this point runs while standing, so the slump costs nothing when
            // upright.
            if (slump <= 0.001f)
            {
                return;
            }
            float s = Smooth(slump);
            // left arm out to the side, upper right down to the front
            // with the lower arm bending up - "dragging" the tetsu - the
            // chest leaned forward so the head is carried into it
            Over(hips, new Vector3(6f, 0f, 8f), s);
            Over(spine, new Vector3(28f, 0f, -6f), s);
            Over(chest, new Vector3(30f, 0f, 0f), s);
            Over(head, new Vector3(40f, -15f, 10f), s);
            Over(upperR, new Vector3(-20f, 0f, -70f), s);
            Over(lowerR, new Vector3(140f, 0f, 0f), s);
            Over(handR, new Vector3(30f, 0f, 0f), s);
            Over(upperL, new Vector3(0f, 0f, 10f), s);
            Over(skirt1, Vector3.zero, s);
            Over(skirt2, Vector3.zero, s);
            Over(skirt3, Vector3.zero, s);
        }

        private static void Over(Transform b, Vector3 pose, float w)
        {
            if (b != null)
            {
                b.localRotation = Quaternion.Slerp(b.localRotation, Quaternion.Euler(pose), w);
            }
        }
    }
}
