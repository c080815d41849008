/*
 * Pairs a Unity prefab with a settable Configurability level, one of four enum values.
 */
using UnityEngine;

namespace ItemManager;

public enum Configurability
{
    Disabled,
    Recipe,
    Drop,
    Full
}

public sealed class Item
{
    public Configurability Configurable { get; set; }

    public GameObject Prefab { get; }

    public Item(GameObject prefab) => Prefab = prefab;
}
