using System.Collections.Generic;
using UnityEngine;

namespace Ixmero
{
    public partial class IxmeroFace : MonoBehaviour
    {
        /// <summary>
        /// Model morph names to try for a mouth-pose part, best first: each alias of the part (or
        /// the part itself, or its tongue name without "v_"), in its CC4 form and then as written.
        /// A CC4 aggregate ("mouth_widen" → stretch_l/_r) comes as the shared stem, so BuildPoses'
        /// side suffixes find every side of it.
        /// </summary>
        IEnumerable<string> MorphNames(string part)
        {
            var names = MorphAlias.TryGetValue(part, out var alias) ? alias
                : part.StartsWith("v_") ? new[] { part.Substring(2), part } : OneKey(part);
            foreach (var n in names)
            {
                if (Cc3ToCc4.TryGetValue(n, out var cc4))
                {
                    string stem = Stem(cc4);
                    if (stem != null) yield return stem;
                    else foreach (var t in cc4) yield return t;
                }
                yield return n;
            }
        }

        /// <summary>The one name, or the name all of them share once their side suffix is cut; else null.</summary>
        static string Stem(string[] names)
        {
            if (names.Length == 1) return names[0];
            string stem = null;
            foreach (var n in names)
            {
                string cut = null;
                foreach (var suf in SideSuffix)
                    if (suf.Length > 0 && n.EndsWith(suf)) { cut = n.Substring(0, n.Length - suf.Length); break; }
                if (cut == null || (stem != null && stem != cut)) return null;
                stem = cut;
            }
            return stem;
        }

        /// <summary>Eyelid keys (blink, squint, lid, relax, widen), which a long-held expression weakens.</summary>
        static bool IsLidKey(string key)
            => key.StartsWith("eye_") && (key.Contains("blink") || key.Contains("squint") || key.Contains("lid")
                || key.Contains("relax") || key.Contains("wide"));

        /// <summary>
        /// How much of an expression key stays while she speaks: 1 at duck 0, falling at duck 1 to
        /// JawUnderSpeech for the jaw, SmileUnderSpeech for smile and corner keys and
        /// LipsUnderSpeech for the other mouth keys, so speech shapes the mouth over a smile.
        /// </summary>
        static float SpeechScale(string key, float duck)
        {
            float cap = key.StartsWith("jaw_") ? JawUnderSpeech
                : key.Contains("corner") || key.Contains("smile") ? SmileUnderSpeech
                : key.StartsWith("mouth_") && !key.Contains("cheek") ? LipsUnderSpeech
                : 1f;
            return Mathf.Lerp(1f, cap, duck);
        }
    }
}
