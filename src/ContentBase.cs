using System;
using Elvavex.Services;

namespace Elvavex.Models.Contents
{
    public enum OrderPayState
    {
        WAITING,
        PAYED,
        CANCELED
    }

    /// <summary>
    /// What all contents share: the repository they belong to, reading a field by its name and saving.
    /// </summary>
    public abstract class ContentBase
    {
        /// <summary>
        /// Name of the repository that holds the content.
        /// </summary>
        public string Repository { get; set; }

        /// <summary>
        /// Reads the field of that name converted to T; an empty, missing or unconvertible field gives defaultValue.
        /// </summary>
        public T GetValue<T>(string fieldName, T defaultValue)
        {
            return (T)ConvertValue(this[fieldName], typeof(T), defaultValue);
        }

        public object this[string fieldName] => GetType().GetProperty(fieldName)?.GetValue(this);

        public void Save()
        {
            ServiceFactory.DataRepository.GetRepository(Repository, true).Save(this);
        }

        internal static object ConvertValue(object value, Type type, object defaultValue)
        {
            if (value == null || value as string == "")
            {
                return defaultValue;
            }
            try
            {
                return Convert.ChangeType(value, type);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }
    }
}
