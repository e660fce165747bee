using System;
using System.Collections.Generic;
using System.Linq;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents the result of the authentication
    /// </summary>
    public class AuthenticationResult
    {
        #region Properties
        /// <summary>
        /// Gets or sets a message for the result (used by the GUI)
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Gets or sets the Type of the authentication
        /// </summary>
        public AuthenticationResultType Type { get; set; }
        /// <summary>
        /// If the authentication succeeded, this would return the user object
        /// </summary>
        public User User { get; set; }
        /// <summary>
        /// Permissions of the logged in used
        /// </summary>
        public List<ItemPermission> Permissions { get; set; }
        /// <summary>
        /// Determines if the current user has access to the target object
        /// </summary>
        /// <param name="target">The type of the target object</param>
        /// <returns>True if it does, false otherwise</returns>
        public bool CanAcces(PermissionTargetType target)
        {
            // checks if the user is null, then no permissions are applying for him
            if (this.User == null)
                return false;
            // check if the user is root, meaning he has full access all here
            if (User.IsRoot)
                return true;
            // (fast access to see if the user has access to all the items (list) 
            if (Permissions.Where(x => x.Target == target && (x.AddNew || x.Manage)).Count() > 0)
                return true;
            // otherwise checks individual permissions
            return Permissions.Where(x => (int)x.Target == (target == PermissionTargetType.BackupList ? 0 : 1) && x.View).Count() > 0;
        }
        /// <summary>
        /// Determines if the current user has access to the target object, thus the target ID
        /// </summary>
        /// <param name="target">The type of the target object</param>
        /// <param name="id">The unique identifier of the object</param>
        /// <returns>True if it does, false otherwise</returns>
        public bool CanAcces(PermissionTargetType target, int id)
        {
            // checks if the user is null, then no permissions are applying for him
            if (this.User == null)
                return false;
            // check if the user is root, meaning he has full access all here
            if (User.IsRoot)
                return true;
            // otherwise checks individual permissions
            return Permissions.Where(x => x.Target == target && x.ParentID == id && x.View).Count() > 0;
        }
        /// <summary>
        /// Gets the permission by target object
        /// </summary>
        /// <param name="target">The type of  the object</param>
        /// <returns>The found object permission object, or an empty permission if not found</returns>
        public ItemPermission GetItemPermission(PermissionTargetType target)
        {
            // -1 acts as the ParentID of a permission that is not tied to one object.
            return GetItemPermission(target, -1);
        }
        /// <summary>
        /// Gets the permission by target object
        /// </summary>
        /// <param name="target">The type of  the object</param>
        /// <param name="id">The id of the object</param>
        /// <returns>The found object permission object, or an empty permission if not found</returns>
        public ItemPermission GetItemPermission(PermissionTargetType target, int id)
        {
            // checks if the user is null, then no permissions are applying for him
            if (this.User == null)
                return new ItemPermission();
            // check if the user is root, meaning he has full access all here
            if (User.IsRoot)
                return ItemPermission.Full();
            // otherwise checks individual permissions
            var perm = Permissions.Where(x => x.Target == target && x.ParentID == id).FirstOrDefault();
            // last chance if its not found, returns an empty one
            if (perm == null)
                perm = new ItemPermission();
            // Never null. A missing permission gives a fresh ItemPermission with default flags,
            // and a root user gets Full().
            return perm;
        }
        #endregion
    }
}
