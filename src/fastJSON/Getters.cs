/*
 * Declares a per-member record that holds names, a Reflection.GenericGetter delegate and a
 * read-only flag. Alongside it are the myPropInfoType categories that classify member value types
 * for JSON handling, such as primitives, collections, data tables and custom types.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace fastJSON
{
    internal struct Getters
    {
        public string Name;
        public string lcName;
        public string memberName;
        public Reflection.GenericGetter Getter;
        public bool ReadOnly;
    }

    internal enum myPropInfoType
    {
        Int,
        Long,
        String,
        Bool,
        DateTime,
        Enum,
        Guid,
        Array,
        ByteArray,
        Dictionary,
        StringKeyDictionary,
        NameValue,
        StringDictionary,
        Hashtable,
        DataSet,
        DataTable,
        Custom,
        Unknown,
    }
}
