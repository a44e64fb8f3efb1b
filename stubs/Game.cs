// Stand-in for the game's own assembly: the build-piece component.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public bool m_canBeRemoved;
}
