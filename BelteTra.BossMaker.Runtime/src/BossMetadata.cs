/*
 * Attaches a serialized boss ID and encounter ID to a Unity object, both starting empty, with
 * setters for filling them in.
 */
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossMetadata : MonoBehaviour
{
    [SerializeField]
    private string _bossId = "";

    [SerializeField]
    private string _encounterId = "";

    internal string BossId => _bossId;
    internal string EncounterId => _encounterId;

    internal void SetBossId(string value) => _bossId = value;

    internal void SetEncounterId(string value) => _encounterId = value;
}
