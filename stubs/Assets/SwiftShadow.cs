// Stands in for the Swift Shadows asset (LostPolygon.SwiftShadows): a blob shadow component that keeps its colour and draws nothing.
using UnityEngine;

namespace LostPolygon.SwiftShadows
{
    public class SwiftShadow : MonoBehaviour
    {
        public Color Color = new Color(0f, 0f, 0f, 0.5f);
    }
}
