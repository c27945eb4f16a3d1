// Keeps the content repositories in memory, standing in for the CMS's content database.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Elvavex.Models.Contents;

namespace Elvavex.Services
{
    public class DataRepository
    {
        private readonly ConcurrentDictionary<string, Repository> repositories = new ConcurrentDictionary<string, Repository>();

        /// <summary>
        /// The named repository; a missing one is created when create is true, else null.
        /// </summary>
        public Repository GetRepository(string name, bool create)
        {
            return create ? repositories.GetOrAdd(name, it => new Repository()) : repositories.TryGetValue(name, out var repository) ? repository : null;
        }
    }

    public class Repository
    {
        private readonly List<ContentBase> contents = new List<ContentBase>();

        public void Save(ContentBase content)
        {
            lock (contents)
            {
                if (!contents.Contains(content))
                {
                    contents.Add(content);
                }
            }
        }

        /// <summary>
        /// The saved contents of the schema, which is the name of the content's class.
        /// </summary>
        public ContentQuery GetQueryForSchema(string schemaName)
        {
            lock (contents)
            {
                return new ContentQuery(contents.Where(it => it.GetType().Name == schemaName).ToList());
            }
        }
    }

    public class ContentQuery
    {
        private readonly IEnumerable<ContentBase> contents;

        public ContentQuery(IEnumerable<ContentBase> contents)
        {
            this.contents = contents;
        }

        /// <summary>
        /// Keeps the contents whose field, converted to the value's type, equals the value.
        /// </summary>
        public ContentQuery WhereEquals(string fieldName, object value)
        {
            return new ContentQuery(contents.Where(it => Equals(ContentBase.ConvertValue(it[fieldName], value.GetType(), null), value)));
        }

        public IEnumerable<T> CastTo<T>()
        {
            return contents.Cast<T>();
        }
    }
}
