// Stand-in for Vampirizm's coffin: the component that makes a bed a vampire's coffin.
using UnityEngine;

namespace Vampirizm.Building
{
    public class CoffinBed : MonoBehaviour
    {
    }
}
