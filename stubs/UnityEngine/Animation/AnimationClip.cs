// Stand-in for Unity's AnimationClip: a named length without curves (the art is blank), read from a .anim file.
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public class AnimationClip : Object
    {
        internal float m_length = 1f;
        internal bool m_loop;

        public float length => m_length;
        public bool isLooping => m_loop;

        /// <summary>An empty file is a 1 s clip; a file may hold JSON such as {"length":2.5,"loop":true}.</summary>
        internal static AnimationClip Import(string file)
        {
            var clip = new AnimationClip();
            string text = File.ReadAllText(file).Trim();
            if (text.StartsWith("{"))
            {
                try
                {
                    var j = JObject.Parse(text);
                    clip.m_length = Mathf.Max(0f, (float?)j["length"] ?? 1f);
                    clip.m_loop = (bool?)j["loop"] ?? false;
                }
                catch (Newtonsoft.Json.JsonException) { }
            }
            return clip;
        }
    }
}
