namespace JalvaRio
{
    public sealed class Module
    {
        public string Key, Title, Permission, Columns, Entity, EditPermission;
        public Module(string key,string title,string permission,string columns,string entity="",string editPermission=""){Key=key;Title=title;Permission=permission;Columns=columns;Entity=entity;EditPermission=editPermission;}
    }
}
