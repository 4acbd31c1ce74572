/*
 * Turns a list of field filters into one condition string over a form's fields, with clauses
 * joined by AND. BuildFilter resolves each filter's field key through the form metadata, checks
 * the key and the operator, and writes one clause per operator kind. EscapeValue, GetFieldValue
 * and GetKSQlFormat turn values into quoted text, bare numbers or timestamp literals. A filter is
 * dropped without error when its field is not found, its key or operator is not accepted, or its
 * values don't fit the field type, so the result can be empty.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.FullTextSearch.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class SearchHelper
    {
        /// <summary>
        /// 按过滤条件构建Filter
        /// </summary>
        /// <param name="formMeta"></param>
        /// <param name="filters"></param>
        /// <returns></returns>
        public static string BuildFilter(FormMetadata formMeta, IList<Filter> filters)
        {
            string filter = string.Empty;
            // Each filter's clause is written to filter and moved to clauses at the next turn, so
            // " AND " only joins clauses that were written.
            List<string> clauses = new List<string>();
            for (int i = 0; i < filters.Count; i++)
            {
                if (filter.Length != 0)
                {
                    clauses.Add(filter);
                    filter = string.Empty;
                }
                Filter item = filters[i];
                string fieldKey = item.Field;
                // "name" and "billno" are aliases for the form's name field and bill number field.
                if (StringUtils.EqualsIgnoreCase(item.Field, "name"))
                {
                    fieldKey = formMeta.BusinessInfo.GetForm().NameFieldKey;
                }
                else if (StringUtils.EqualsIgnoreCase(item.Field, "billno"))
                {
                    // Without a bill number field, fieldKey stays billno, and the lookup below
                    // decides whether a field with that key exists.
                    Field billnoField = formMeta.BusinessInfo.GetBillNoField();
                    if (null != billnoField)
                    {
                        fieldKey = billnoField.Key;
                    }
                }

                Field field = formMeta.BusinessInfo.GetField(fieldKey);
                // A key with one dot, such as Key.Sub, is looked up by its part before the dot,
                // while the whole dotted key is written into the clause; other keys are looked up
                // whole.
                string[] fields = (fieldKey ?? string.Empty).Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    field = formMeta.BusinessInfo.GetField(fields[0]);
                }
                else{
                    field = formMeta.BusinessInfo.GetField(fieldKey);
                }
                if (null != field)
                {
                    // The key is written into the clause unquoted, so only letters, digits,
                    // underscores and dots are let through.
                    if (!IsValidFieldKey(fieldKey))
                    {
                        continue;
                    }
                    string value = item.Value.FirstOrDefault();
                    // Operator names match case-sensitively: LIKE or IN reach the default branch
                    // and are dropped there.
                    switch (item.Cp)
                    {
                        // leftlike is a starts-with match (value ab gives LIKE 'ab%'), rightlike
                        // an ends-with match and like a contains match; all three use only the
                        // first value.
                        case "leftlike":
                            filter += string.Format(" {0} LIKE '{1}%' ", fieldKey, EscapeValue(value));
                            break;
                        case "rightlike":
                            filter += string.Format(" {0} LIKE '%{1}' ", fieldKey, EscapeValue(value));
                            break;
                        case "like":
                            filter += string.Format(" {0} LIKE '%{1}%' ", fieldKey, EscapeValue(value));
                            break;
                        // The operator text is written as given and no value is used, giving for
                        // example FKey is null.
                        case "is null":
                        case "is not null":
                            filter += string.Format(" {0} {1} ", fieldKey, item.Cp);
                            break;
                        case "in":
                        case "not in":
                            // Each value is quoted or left bare by field type, for example
                            // ('A','B') or (1,2).
                            // A value that is no date skips a datetime filter, as GetFieldValue
                            // would throw on it.
                            if (field.FieldType == (int)SqlStorageType.SqlDatetime && item.Value.Any(a => !DateTime.TryParse(a, out _)))
                            {
                                continue;
                            }
                            // For an integer field the values 1 and x give 1,'x', since
                            // GetFieldValue quotes text that does not parse as a number.
                            string dValue = string.Join(",", item.Value.Select(a => GetFieldValue(field, a)).ToArray());
                            filter += string.Format(" {0} {1} ({2}) ", fieldKey, item.Cp, dValue);
                            break;
                        case "between":
                            // between needs exactly two values, lower bound first; any other count
                            // drops the filter.
                            if (item.Value.Count != 2)
                            {
                                continue;
                            }
                            // A value that is no date skips a datetime filter, as GetFieldValue
                            // would throw on it.
                            if (field.FieldType == (int)SqlStorageType.SqlDatetime && item.Value.Any(a => !DateTime.TryParse(a, out _)))
                            {
                                continue;
                            }
                            filter += string.Format(" {0} BETWEEN {1} AND {2} ", fieldKey, GetFieldValue(field, item.Value[0]), GetFieldValue(field, item.Value[1]));
                            break;
                        default:
                            // Other operators must be in ComparisonOperators after trimming; a
                            // null or unknown operator drops the filter.
                            if (item.Cp == null || !ComparisonOperators.Contains(item.Cp.Trim()))
                            {
                                continue;
                            }
                            if (field.FieldType == (int)SqlStorageType.SqlDatetime || field.FieldType == (int)SqlStorageType.SqlDate)
                            {
                                DateTime dateTime;
                                if (!DateTime.TryParse(value, out dateTime))
                                {
                                    continue;
                                }
                                // Equality on a date or datetime field becomes a 24-hour range
                                // from the parsed moment, so a value with no time matches the
                                // whole day, for example FDate>={ts'D 00:00:00'} AND FDate<{ts'D+1
                                // 00:00:00'} for day D.
                                if (item.Cp == "=")
                                {
                                    DateTime endTime = dateTime.AddDays(1);
                                    filter += string.Format(" {0}>={1} AND {0}<{2} ", fieldKey, GetKSQlFormat(dateTime), GetKSQlFormat(endTime));
                                    break;
                                }
                            }
                            // A date field's value is quoted as written, while a datetime field
                            // gets a timestamp literal from GetFieldValue.
                            filter += string.Format(" {0} {1} {2}", fieldKey, item.Cp, GetFieldValue(field, value));
                            break;
                    }
                }
            }
            // The loop only moves a clause at the start of the next turn, so the last one is added
            // here.
            if (filter.Length != 0)
            {
                clauses.Add(filter);
            }
            return string.Join(" AND ", clauses);
        }

        private static readonly string[] ComparisonOperators = { "=", "<>", "!=", ">", ">=", "<", "<=" };

        /// <summary>
        /// FName and F_A.FNumber pass; null, empty, or any key with a space, quote or semicolon
        /// fails.
        /// </summary>
        private static bool IsValidFieldKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            foreach (char c in key)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.')
                {
                    return false;
                }
            }
            return true;
        }

        private static string GetKSQlFormat(DateTime dateTime) {
            return "{ts'" + dateTime.ToString("yyyy-MM-dd HH:mm:ss") + "'}";
        }

        /// <summary>
        /// Doubles each single quote, so a'b becomes a''b; null stays null and prints as empty text
        /// in string.Format.
        /// </summary>
        private static string EscapeValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Base data fields are always quoted. Numeric storage types return the value bare when it
        /// parses as a number and quoted otherwise, datetime returns a timestamp literal, and every
        /// other type is quoted.
        /// </summary>
        private static string GetFieldValue(Field field, string value)
        {
            if (field is BaseDataField)
            {
                return string.Format("'{0}'", EscapeValue(value));
            }
            bool add = true;
            SqlStorageType fieldType = (SqlStorageType)field.FieldType;
            if (fieldType == SqlStorageType.Decimal || fieldType == SqlStorageType.SqlNumeric || fieldType == SqlStorageType.SqlSmallInt || fieldType == SqlStorageType.SqlTinyInt || fieldType == SqlStorageType.SqlInt || fieldType == SqlStorageType.SqlMoney || fieldType == SqlStorageType.SqlFloat || fieldType == SqlStorageType.SqlBit || fieldType == SqlStorageType.SqlBigInt || fieldType == SqlStorageType.SqlSmallMoney)
            {
                decimal number;
                // Float style with the invariant culture accepts 1.5, -2 or 1e3 but not 1,5 or
                // 1,000, which are quoted as text.
                add = !decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }
            else if (fieldType == SqlStorageType.SqlDatetime)
            {
                add = false;
                // Throws if the text is not a date; each caller checks the value beforehand.
                value = GetKSQlFormat(DateTime.Parse(value));
            }
            if (add)
            {
                return string.Format("'{0}'", EscapeValue(value));
            }
            else
            {
                return value;
            }
        }
    }
}
