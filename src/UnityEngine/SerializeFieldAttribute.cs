/*
 * Declares an attribute in the UnityEngine namespace that carries no data or behaviour.
 */
using System;

namespace UnityEngine
{
    public class SerializeFieldAttribute : Attribute
    {
    }
}
