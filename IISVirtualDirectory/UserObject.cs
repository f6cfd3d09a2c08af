using System;

namespace IISVirtualDirectory
{
    // Summary:
    //     Specifies the allowuser type
    internal enum UserType
    {
        // Summary:
        //     Users authorized to access the virtual directory. A Specific Windows
        //     user. (e.g. "users","redmond\owner")
        users = 0,
        //
        // Summary:
        //     A user group
        roles = 1,
    }

    //attributes for a user in the user list list
    internal class UserObject
    {
        /// <summary>
        /// Stored as the enum rather than the raw int that callers of the interface pass as
        /// User_Type; users is 0 and roles is 1.
        /// </summary>
        private UserType m_type;
        private String name;

        /// <summary>
        /// Holds the user or group name as given, e.g. "users" or a domain account; nothing here
        /// checks it.
        /// </summary>
        public String UserName
        {
            get { return name; }
            set { name = value; }
        }

        public UserType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }
    }
}
