/*
 * Name and parent record details of a record found for an incoming call.
 */
using System;

namespace CrmTapiManager
{
    public struct IncallFound
    {
        public string name;
        public string parentName;
        public Guid parentId;
        public int parentTypecode;
    }
}
