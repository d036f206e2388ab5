using System;
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Bone turns a worn garment asks of the model (a sleeve lifts the arm, a skirt the legs).
    /// Applied each LateUpdate on top of the pose the animation left, while enabled; Undo puts the
    /// bones back.
    /// </summary>
    public class GarmentPose : MonoBehaviour
    {
        [Serializable]
        public struct Turn { public string bone; public Vector3 euler; }

        Transform[] _bones = new Transform[0];
        Quaternion[] _turn, _base, _set;

        public void Bind(Transform model, Turn[] pose)
        {
            var found = new Transform[pose.Length];
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                for (int i = 0; i < pose.Length; i++)
                    if (found[i] == null && t.name == pose[i].bone) found[i] = t;
            _bones = found;
            _turn = new Quaternion[pose.Length];
            _base = new Quaternion[pose.Length];
            _set = new Quaternion[pose.Length];
            for (int i = 0; i < pose.Length; i++)
            {
                _turn[i] = Quaternion.Euler(pose[i].euler);
                if (found[i] == null) Debug.LogWarning("[Гардероб] у модели нет кости «" + pose[i].bone + "» для позы вещи");
                else _base[i] = _set[i] = found[i].localRotation;
            }
            LateUpdate();
        }

        void LateUpdate()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var b = _bones[i];
                if (b == null) continue;
                // A bone nobody moved since last frame still holds our turn: start from its base.
                if (b.localRotation != _set[i]) _base[i] = b.localRotation;
                b.localRotation = _set[i] = _base[i] * _turn[i];
            }
        }

        public void Undo()
        {
            for (int i = 0; i < _bones.Length; i++)
                if (_bones[i] != null && _bones[i].localRotation == _set[i]) _bones[i].localRotation = _base[i];
            _bones = new Transform[0];
        }
    }
}
