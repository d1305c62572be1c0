/*
 * Attaches design-time presentation attributes to three runtime types: ExchangeCalendar,
 * ExchangeCalendarOutputProperty and ExchangeMessagingDriverConfiguration. These attributes cover
 * display names, categories, descriptions, visibility and designer list placement. The
 * AttributeTable getter registers one callback per type on an AttributeTableBuilder and returns
 * the built table. The framework invokes a callback when it needs that type's attributes, so the
 * attribute objects are created then rather than when the table is built. All visible text comes
 * from the Resources strings, and the class itself holds no state.
 */
using System;
using System.ComponentModel;
using Microsoft.Windows.Design.Metadata;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.DesignExtensibility;
using Lorvinor.Elvis.ExchangeConnection.Design.Properties;

namespace Lorvinor.Elvis.ExchangeConnection.Design
{
  /// <summary>
  /// Implements IProvideAttributeTable so the designer metadata store can obtain the attribute
  /// table for this assembly's design-time support.
  /// </summary>
  class Metadata : IProvideAttributeTable
  {
    #region IProvideAttributeTable Members

    /// <summary>
    /// Gets the attribute table of the assembly.
    /// </summary>
    public AttributeTable AttributeTable
    {
      // No table is cached, so every read of this property creates a new builder, registers the
      // callbacks again and returns a separate table.
      get
      {
        // Only callbacks are registered on this builder; no attributes are added to it directly.
        AttributeTableBuilder builder = new AttributeTableBuilder();

        // add meta data for exchange calendar messaging driver items
        builder.AddCallback(typeof(ExchangeCalendar), ExchangeCalendarCallback);

        // add meta data for exchange calendar message item, time, duration,...
        builder.AddCallback(typeof(ExchangeCalendarOutputProperty), ExchangeCalendarOutputPropertyCallback);

        // add meta data for exchange messaging driver configuration edit control
        builder.AddCallback(typeof(ExchangeMessagingDriverConfiguration), ExchangeMessagingDriverConfigurationCallback);

        // create and return metadata table to register at metadata store
        return builder.CreateTable();
      }
    }

    /// <summary>
    /// Adds type-level attributes first (display name, 16x16 toolbox bitmap from an embedded
    /// resource, toolbox tab), then attributes for each property. The three output properties are
    /// addressed through the static property objects' Name, so their names follow the runtime type.
    /// The settings properties are addressed by string literals, which must match the runtime
    /// property names exactly.
    /// </summary>
    private void ExchangeCalendarCallback(AttributeCallbackBuilder builder)
    {
      // default messaging driver attributes
      builder.AddCustomAttributes(new Attribute[]
            {
              new DisplayNameAttribute(Lorvinor.Elvis.ExchangeConnection.Design.Properties.Resources.ClassDisplayName_ExchangeCalendar),
              new ToolboxBitmapResourceAttribute(typeof(Metadata), "Properties.ExchangeCalendar_16x16.png"),
              new ToolboxTabAttribute(Resources.ToolboxTabName)
            });

      // hide output properties from the property grid
      builder.AddCustomAttributes(ExchangeCalendar.TimeProperty.Name, 
        new BrowsableAttribute(false), 
        new DesignerPropertyInformationAttribute 
        { 
          Bindable = true,
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Output 
        },
        new DisplayNameAttribute(Resources.PropertyDisplayName_ExchangeCalendar_Time));

      // Status gets the same treatment as Time. It is hidden from the property grid but marked
      // Bindable and placed in the Output list, so the designer offers it as a bindable output
      // rather than an editable setting.
      builder.AddCustomAttributes(ExchangeCalendar.StatusProperty.Name, 
        new BrowsableAttribute(false),
        new DesignerPropertyInformationAttribute 
        { 
          Bindable = true,
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Output 
        },
        new DisplayNameAttribute(Resources.PropertyDisplayName_ExchangeCalendar_Status));

      // Output is the third hidden, bindable output. Only the display-name resource distinguishes
      // these three blocks.
      builder.AddCustomAttributes(ExchangeCalendar.OutputProperty.Name, 
        new BrowsableAttribute(false),
        new DesignerPropertyInformationAttribute 
        { 
          Bindable = true,
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Output 
        },
        new DisplayNameAttribute(Resources.PropertyDisplayName_ExchangeCalendar_Output));

      // The connection fields from here through Domain share one pattern. Each is browsable,
      // grouped under the Exchange server category and placed in the Settings list, and none sets
      // Bindable.
      builder.AddCustomAttributes("ServerUrl", new Attribute[]
      { 
        BrowsableAttribute.Yes, 
        new CategoryAttribute(Resources.Category_ExchangeServer), 
        new DisplayNameAttribute(Resources.PropertyDisplayName_ServerUrl), 
        new DescriptionAttribute(Resources.PropertyDescription_ServerUrl),
        new DesignerPropertyInformationAttribute 
        { 
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Settings 
        }
      });

      // The attributes are listed in a different order here than for ServerUrl, but each property
      // receives its attributes as a set, so the order changes nothing.
      builder.AddCustomAttributes("ExchangeVersion", new Attribute[]
      { 
        BrowsableAttribute.Yes, 
        new DisplayNameAttribute(Resources.PropertyDisplayName_ExchangeVersion),
        new CategoryAttribute(Resources.Category_ExchangeServer), 
        new DescriptionAttribute(Resources.PropertyDescription_ExchangeVersion),
        new DesignerPropertyInformationAttribute 
        { 
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Settings 
        }
      });

      // The user name shares the server category so that all credentials appear together in the
      // grid.
      builder.AddCustomAttributes("UserName", new Attribute[]
      { 
        BrowsableAttribute.Yes, 
        new CategoryAttribute(Resources.Category_ExchangeServer), 
        new DisplayNameAttribute(Resources.PropertyDisplayName_UserName), 
        new DescriptionAttribute(Resources.PropertyDescription_UserName),
        new DesignerPropertyInformationAttribute 
        { 
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Settings 
        }
      });

      // Same attribute set as the other server fields, listed as Settings too.
      builder.AddCustomAttributes("Password", new Attribute[]
      { 
        BrowsableAttribute.Yes, 
        new CategoryAttribute(Resources.Category_ExchangeServer) , 
        new DisplayNameAttribute(Resources.PropertyDisplayName_Password), 
        new DescriptionAttribute(Resources.PropertyDescription_Password),
        new DesignerPropertyInformationAttribute 
        { 
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Settings 
        }
      });

      // Domain is the last of the five server-category connection fields.
      builder.AddCustomAttributes("Domain", new Attribute[]
      { 
        BrowsableAttribute.Yes, 
        new CategoryAttribute(Resources.Category_ExchangeServer), 
        new DisplayNameAttribute(Resources.PropertyDisplayName_Domain), 
        new DescriptionAttribute(Resources.PropertyDescription_Domain),
        new DesignerPropertyInformationAttribute 
        { 
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Settings 
        }
      });
      // ReloadFrequency is also a Settings entry, but it is grouped under the Exchange calendar
      // category rather than the server category, so it appears apart from the connection fields.
      builder.AddCustomAttributes("ReloadFrequency", new Attribute[]
      { 
        BrowsableAttribute.Yes, 
        new CategoryAttribute(Resources.Category_ExchangeCalendar), 
        new DisplayNameAttribute(Resources.PropertyDisplayName_ReloadFrequency), 
        new DescriptionAttribute(Resources.PropertyDescription_ReloadFrequency),
        new DesignerPropertyInformationAttribute 
        { 
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Settings 
        }
      });

      // Unlike Time, Status and Output, this property is browsable while still listed in Output
      // mode. It therefore appears in the grid under the calendar category and in the Output list
      // at once. Bindable is not set here.
      builder.AddCustomAttributes("OutputConfiguration", new Attribute[]
      { 
        BrowsableAttribute.Yes, 
        new DesignerPropertyInformationAttribute 
        { 
          ListDisplayMode = Lorvinor.Elvis.DesignExtensibility.ListDisplayMode.Output 
        }, 
        new DisplayNameAttribute(Resources.PropertyDisplayName_OutputConfiguration), 
        new DescriptionAttribute(Resources.PropertyDescription_OutputConfiguration), 
        new CategoryAttribute(Resources.Category_ExchangeCalendar)
      });
    }    

    #endregion

    /// <summary>
    /// Makes the two filter properties of an output property visible and places them under the
    /// Condition category. Each gets only a display name and no description, so the grid shows no
    /// help text for them.
    /// </summary>
    private void ExchangeCalendarOutputPropertyCallback(AttributeCallbackBuilder builder)
    {
      // default output variable attributes overrides and add
      builder.AddCustomAttributes("CategoriesContain", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_Condition),
          new DisplayNameAttribute(Resources.PropertyDisplayName_ExchangeCalendarOutputProperty_CategoriesContain)
        });
      // This block follows the same pattern as CategoriesContain; the pair differ only in the
      // display-name resource used.
      builder.AddCustomAttributes("SubjectContains", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_Condition),
          new DisplayNameAttribute(Resources.PropertyDisplayName_ExchangeCalendarOutputProperty_SubjectContains)
        });
    }

    /// <summary>
    /// Gives the configuration edit control the same five server fields as ExchangeCalendar, plus
    /// Subject and Attachment under the Content category. No DesignerPropertyInformationAttribute
    /// is added here, so these attributes affect only property-grid presentation, not designer list
    /// placement. The same resource strings are used for the matching fields on both types, so
    /// changing one resource changes the text in both places.
    /// </summary>
    private void ExchangeMessagingDriverConfigurationCallback(AttributeCallbackBuilder builder)
    {
      // override display and category name of message properties
      builder.AddCustomAttributes("ServerUrl", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_ExchangeServer),
          new DisplayNameAttribute(Resources.PropertyDisplayName_ServerUrl),
          new DescriptionAttribute(Resources.PropertyDescription_ServerUrl), 
        });
      // override display and category name of message properties
      builder.AddCustomAttributes("ExchangeVersion", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new DisplayNameAttribute(Resources.PropertyDisplayName_ExchangeVersion),
          new CategoryAttribute(Resources.Category_ExchangeServer),
          new DescriptionAttribute(Resources.PropertyDescription_ExchangeVersion),
        });
      // override display and category name of message properties
      builder.AddCustomAttributes("UserName", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_ExchangeServer),
          new DisplayNameAttribute(Resources.PropertyDisplayName_UserName),
          new DescriptionAttribute(Resources.PropertyDescription_UserName), 
        });
      // override display and category name of message properties
      builder.AddCustomAttributes("Password", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_ExchangeServer),
          new DisplayNameAttribute(Resources.PropertyDisplayName_Password),
          new DescriptionAttribute(Resources.PropertyDescription_Password), 
        });
      // override display and category name of message properties
      builder.AddCustomAttributes("Domain", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_ExchangeServer),
          new DisplayNameAttribute(Resources.PropertyDisplayName_Domain),
          new DescriptionAttribute(Resources.PropertyDescription_Domain), 
        });
      // override display and category name of message properties
      builder.AddCustomAttributes("Subject", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_Content),
          new DisplayNameAttribute(Resources.PropertyDisplayName_Subject),
          new DescriptionAttribute(Resources.PropertyDescription_Subject), 
        });
      // override display and category name of message properties
      builder.AddCustomAttributes("Attachment", new Attribute[] 
        { 
          new System.ComponentModel.BrowsableAttribute(true), 
          new CategoryAttribute(Resources.Category_Content),
          new DisplayNameAttribute(Resources.PropertyDisplayName_Attachment),
          new DescriptionAttribute(Resources.PropertyDescription_Attachment), 
        });
    }
  }
}
