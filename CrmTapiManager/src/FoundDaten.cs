/*
 * One CRM record matched for a caller or called number, with its id, type code, entity, name and
 * parent record.
 */
using System;

namespace CrmTapiManager
{
    public struct FoundDaten
    {
        public string CallerNumber;
        public string CalledNumber;
        public Guid ID;
        public int Typecode;
        public string Entity;
        public string Name;
        public Guid parentID;
        public string parentName;
    }
}
