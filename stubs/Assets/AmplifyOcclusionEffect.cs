// Stands in for the Amplify Occlusion asset: the ambient-occlusion camera effect, which draws nothing here.
using UnityEngine;

public class AmplifyOcclusionEffect : MonoBehaviour
{
}
