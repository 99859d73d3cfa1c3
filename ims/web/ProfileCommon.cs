/*
 * Gives typed access to an ASP.NET user profile. Each property reads or writes a named slot
 * through ProfileBase GetPropertyValue and SetPropertyValue, and every property is available to
 * anonymous users. Complex values are stored binary-serialized, while Theme is stored as a string.
 * Save pushes values that were changed in place before handing off to the base save, and
 * GetProfile loads another user's profile by name.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Web.Profile;
using ims.Model;
using ims.web;

namespace ims.web;

/// <summary>
/// 自定义的用户配置节点
/// </summary>
public class ProfileCommon : System.Web.Profile.ProfileBase
{

    /// <summary>
    /// Binary serialization means InfoListSetting, and every type it holds, must be serializable.
    /// </summary>
    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.Binary)]
    [DefaultSettingValue("")]
    public virtual InfoListSetting InfoListSetting
    {
        get
        {
            // The key string has to equal the configured property name. The cast throws if the
            // store holds a value of another type under that key.
            return ((InfoListSetting)(this.GetPropertyValue("InfoListSetting")));
        }
        set
        {
            this.SetPropertyValue("InfoListSetting", value);
        }
    }

    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.Binary)]
    [DefaultSettingValue("")]
    public virtual getData_setting DataReadingSetting
    {
        get
        {
            // The same pattern holds here: the literal key, the property name and the
            // getData_setting type must all agree with what the store holds.
            return ((getData_setting)(this.GetPropertyValue("DataReadingSetting")));
        }
        set
        {
            this.SetPropertyValue("DataReadingSetting", value);
        }
    }

    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.Binary)]
    [DefaultSettingValue("")]
    public virtual Cart ShoppingCart
    {
        get
        {
            // The returned Cart is the profile's own instance, so changes made to it are what Save
            // writes.
            return ((Cart)(this.GetPropertyValue("ShoppingCart")));
        }
        set
        {
            this.SetPropertyValue("ShoppingCart", value);
        }
    }

    /// <summary>
    /// Returns whatever the profile store holds; before the user has saved any shortcuts that is
    /// the empty list of DefaultSettingValue.
    /// </summary>
    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.Binary)]
    [DefaultSettingValue("")]
    public virtual List<Shortcut> MyShortcuts
    {
        get
        {
            return ((List<Shortcut>)(this.GetPropertyValue("MyShortcuts")));
        }
        set
        {
            this.SetPropertyValue("MyShortcuts", value);
        }
    }

    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.Binary)]
    [DefaultSettingValue("")]
    public virtual ActionAfterSaved ActionAfterSaved
    {
        get
        {
            return ((ActionAfterSaved)(this.GetPropertyValue("ActionAfterSaved")));
        }
        set
        {
            this.SetPropertyValue("ActionAfterSaved", value);
        }
    }

    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.Binary)]
    [DefaultSettingValue("")]
    public virtual PopHelper PopHelper
    {
        get
        {
            return ((PopHelper)(this.GetPropertyValue("PopHelper")));
        }
        set
        {
            this.SetPropertyValue("PopHelper", value);
        }
    }

    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.Binary)]
    [DefaultSettingValue("")]
    public virtual Dictionary<ObjIndex, string> Favorites
    {
        get
        {
            // Both ObjIndex keys and the string values go through binary serialization along with
            // the dictionary.
            return ((Dictionary<ObjIndex, string>)(this.GetPropertyValue("Favorites")));
        }
        set
        {
            this.SetPropertyValue("Favorites", value);
        }
    }

    /// <summary>
    /// Unlike the other properties, Theme is stored as plain text, and its default is the empty
    /// string.
    /// </summary>
    [SettingsAllowAnonymous(true)]
    [SettingsSerializeAs(SettingsSerializeAs.String)]
    [DefaultSettingValue("")]
    public virtual string Theme
    {
        get
        {
            return ((string)(this.GetPropertyValue("Theme")));
        }
        set
        {
            this.SetPropertyValue("Theme", value);
        }
    }

    /// <summary>
    /// Mono's ProfileBase writes only after a property setter was called; the setter call here makes it hand
    /// every property that was read to the store, as .NET does, so a value changed in place (Favorites.Add,
    /// ShoppingCart.SetQuantity) is kept.
    /// </summary>
    public override void Save()
    {
        // The self-assignment has to run before base.Save, because the store is written during
        // that call.
        Theme = Theme;
        base.Save();
    }

    public virtual ProfileCommon GetProfile(string username)
    {
        // The one-argument Create treats the name as an authenticated user. The cast succeeds only
        // when the profile is configured to inherit from ProfileCommon, and the current instance
        // plays no part.
        return ((ProfileCommon)(ProfileBase.Create(username)));
    }
}
