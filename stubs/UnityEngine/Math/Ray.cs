// Part of a plain stand-in for the Unity engine, written from the game's calls.
using System;

namespace UnityEngine {
    /// <summary>A half-line from origin along a unit direction.</summary>
    [Serializable]
    public struct Ray {
        [SerializeField] Vector3 m_Origin;
        [SerializeField] Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }

        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

        public override string ToString() => "Origin: " + m_Origin + ", Dir: " + m_Direction;
        public string ToString(string format) => "Origin: " + m_Origin.ToString(format) + ", Dir: " + m_Direction.ToString(format);
    }
}
