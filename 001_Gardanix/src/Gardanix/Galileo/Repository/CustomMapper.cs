using PetaPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.Repository
{
    /// <summary>
    /// Stores RuleSetApplicationType as text and reconciles double and decimal mismatches between
    /// columns and properties.
    /// </summary>
    public class CustomMapper : IMapper
    {
        /// <summary>
        /// A list of columns that are computed in SQL.  As opposed to being in a table.
        /// </summary>
        protected HashSet<PropertyInfo> ComputedColumns;

        /// <summary>
        /// The default constructor for this class.
        /// </summary>
        public CustomMapper()
        {
            // Starts empty, so no property is treated as a result column unless a derived class
            // adds it.
            ComputedColumns = new HashSet<PropertyInfo>();
        }

        #region IMapper Implementation
        /// <summary>
        /// Used to specify how to interpret properties for a specific Type when working with the database.
        /// </summary>
        /// <param name="pocoType">The property type that this method is mapping.</param>
        /// <returns>A TableInfo that contains all the database mappings for a spefic Type.</returns>
        public TableInfo GetTableInfo(Type pocoType)
        {
            return TableInfo.FromPoco(pocoType);
        }

        /// <summary>
        /// Used to specify how to interpret properties for a specific property type when working with the database.
        /// See <see cref="M:PetaPoco.TableInfo.FromPoco(System.Type)">TableInfo.FromPoco() method</see> for sample implementation.
        /// </summary>
        /// <param name="pocoProperty">The property type that this method is mapping.</param>
        /// <returns>A ColumnInfo that contains all the database mappings for a spefic Property.</returns>
        public ColumnInfo GetColumnInfo(PropertyInfo pocoProperty)
        {
            ColumnInfo colInfo = ColumnInfo.FromProperty(pocoProperty);
            if (ComputedColumns.Contains(pocoProperty))
            {
                // Result columns are filled on fetch but left out of inserts and updates.
                colInfo.ResultColumn = true;
            }
            return colInfo;
        }
        
        /// <summary>
        /// Used to convert between 2 different types when retriveing a value from a database.
        /// </summary>
        /// <param name="targetProperty">Reference to a POCO property that will be updated with a value retrived from the database.</param>
        /// <param name="sourceType">The type of the value as retrieved from the database.</param>
        /// <returns>A delegate of the form object Convert(target, dbValue) where target is the POCO and dbValue is the value from the database.
        /// Or return null if no conversion is to be applied.</returns>
        public Func<object, object> GetFromDbConverter(PropertyInfo targetProperty, Type sourceType)
        {
            //This addresses an issue that can occur on Saves when the Type was converted to a string
            // and back-end database save uses standard int datatype, it will error out on a string.
            if (targetProperty.PropertyType == typeof(RuleSetApplicationType))
            {
                // The stored value is read as text, so both a member name and a numeric string
                // parse. A number parses even when no member has that value. Anything unparsable
                // becomes None.
                Func<object, object> convert = src =>
                {
                    RuleSetApplicationType retVal;
                    if(Enum.TryParse(src.ToString(), out retVal))
                    { 
                        return retVal;
                    }

                    return RuleSetApplicationType.None;
                };

                return convert;
            }
            // When talking to the database nullable datatypes can introduce issues that this is addressing
            // It could be addressed on the database; or by updating database record first, than
            // we could call a second function to get the evaluated values for the fields.
            // It seemed simpler to trap it here.
            if (sourceType == typeof(double) && (targetProperty.PropertyType == typeof(decimal?) || targetProperty.PropertyType == typeof(decimal)))
            {
                // Convert.ToDecimal throws OverflowException for doubles outside the decimal range
                // and keeps about 15 significant digits, e.g. 0.1 becomes 0.1m.
                Func<object, object> convert = src =>
                {
                    return Convert.ToDecimal(src);
                };

                return convert;
            }
            if (sourceType == typeof(decimal) && (targetProperty.PropertyType == typeof(double?) || targetProperty.PropertyType == typeof(double)))
            {
                Func<object, object> convert = src =>
                {
                    // A decimal with more significant digits than a double holds is rounded.
                    return Convert.ToDouble(src);
                };

                return convert;
            }
            
            // Null lets PetaPoco assign the value without conversion.
            return null;
        }

        /// <summary>
        /// Used to convert between 2 different types when writing a value to the database.
        /// </summary>
        /// <param name="SourceProperty">The POCO property type that is being saved to the database.</param>
        /// <returns>A delegate of the form object Convert(value) that will convert the type of a POCO 
        /// property value of type to a new type that is compatiable with the database.  Or return null if no conversion is to be applied.</returns>
        public Func<object, object> GetToDbConverter(PropertyInfo SourceProperty)
        {
            if (SourceProperty.PropertyType == typeof(RuleSetApplicationType))
            {
                Func<object, object> convert = src =>
                {
                    // Written as the member name, e.g. None is stored as "None", which
                    // GetFromDbConverter parses back.
                    return src.ToString();
                };

                return convert;
            }
            return null;
        }
        #endregion
    }
}
