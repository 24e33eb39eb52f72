using UnityEngine;

namespace CysaRa.Content
{
}
