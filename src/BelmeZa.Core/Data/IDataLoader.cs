using System.Collections;
using UnityEngine;

namespace BelmeZa
{
    /// <summary>
    /// What loads the RData's assets and levels. Data hands RData's calls to the registered one.
    /// </summary>
    public interface IDataLoader
    {
        MonoBehaviour GetInstance();
        IEnumerator LoadResources(RData aData);
        IEnumerator LoadLevel(RData aData);
        Object GetResources(RData aData);
        bool IsAvailable(RData aData, out string aErrorMessage);
    }
}
