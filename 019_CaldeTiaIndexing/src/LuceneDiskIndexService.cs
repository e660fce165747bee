/*
 * Builds a Lucene index of virtual file system entries on disk and searches it again.
 * InitializeIndex wipes the folder and opens a writer. Each Add turns one entry into a document
 * holding searchable path fields and the whole entry serialized. CommitIndex merges, commits and
 * releases the writer and folder. Search reopens the folder itself, rebuilds each hit from its
 * stored copy and releases the folder again. GetSearchQuery turns typed user text into parser
 * syntax.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using CaldeTia.DataModel;

namespace CaldeTia.Indexing
{
    public class LuceneDiskIndexService : ICollection<VFileSystemEntry>
    {
        /// <summary>
        /// Stored in Parent when an entry's parent is null or empty. DISK_ENTRY_PARTS instead wraps
        /// a real parent name on both sides.
        /// </summary>
        public const string DISK_ROOT_TOKEN = "LuceneDiskIndexServiceROOTDISK";
        public const string DISK_ENTRY_PARTS = "DSKP";

        private Lucene.Net.Store.Directory _indexFolder;
        private IndexWriter _indexWriter;

        /// <summary>
        /// Deletes any existing folder at indexpath with all its contents, so every call starts an
        /// empty index. Returns this so calls can be chained.
        /// </summary>
        public LuceneDiskIndexService InitializeIndex(string indexpath)
        {
            if (System.IO.Directory.Exists(indexpath))
            {
                System.IO.Directory.Delete(indexpath, true);
            }
            _indexFolder = FSDirectory.Open(indexpath);
            // OpenMode.CREATE tells the writer to create a new index rather than append to one.
            _indexWriter = new IndexWriter(_indexFolder, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48)) { OpenMode = OpenMode.CREATE });
            return this;
        }

        public void Add(VFileSystemEntry item)
        {
            var doc = new Document();

            #region Name, Shortname, and Parent name
            // For files, Name is the folder joined to the file name, e.g. Docs and a.txt give
            // Docs, a separator, then a.txt. If Path.Combine throws, only the folder is kept.
            // Other entry types keep just the folder.
            string name = item.Folder;
            if (item.EntryType == VFSEType.File)
                try
                {
                    name = Path.Combine(name, item.Name);
                }
                catch { }

            doc.Add(new TextField("Name", name, Field.Store.YES));
            doc.Add(new TextField("ShortName", item.Name, Field.Store.YES));
            // Parent Windows is stored as DSKPWindowsDSKP.
            doc.Add(new TextField("Parent", string.IsNullOrEmpty(item.Parent) ? DISK_ROOT_TOKEN : DISK_ENTRY_PARTS + item.Parent + DISK_ENTRY_PARTS, Field.Store.YES));

            #endregion
            // Stored but not indexed. Search deserializes this string, so results come from here
            // rather than from the text fields.
            doc.Add(new StoredField("SOURCE", IO.Serialization.ToString(item)));


            _indexWriter.AddDocument(doc);
        }

        /// <summary>
        /// Merges all segments into one, commits, then disposes writer and folder. The writer can't
        /// be used again until InitializeIndex creates a new one.
        /// </summary>
        public void CommitIndex()
        {
            _indexWriter.ForceMerge(1);
            _indexWriter.Commit();
            _indexWriter.Dispose();
            _indexFolder.Dispose();
        }

        public IEnumerable<VFileSystemEntry> Search(string indexpath, string field, string searchterm)
        {
            return Search(indexpath, field, searchterm, false, int.MaxValue);
        }
        public IEnumerable<VFileSystemEntry> Search(string indexpath, string field, string searchterm, bool filesonly, int maxcount)
        {
            #region open the index folder for reading
            _indexFolder = FSDirectory.Open(indexpath);
            #endregion

            var searcher = new IndexSearcher(DirectoryReader.Open(_indexFolder));

            var queryParser = new QueryParser(LuceneVersion.LUCENE_48, field, new StandardAnalyzer(LuceneVersion.LUCENE_48));
            queryParser.AllowLeadingWildcard = true;

            var data = new List<VFileSystemEntry>();

            // With a field, the term becomes a phrase for it, e.g. Name and report final give
            // Name:"report final". Without one, the term is parsed as typed.
            if (!string.IsNullOrEmpty(field))
            {
                searchterm = field + ":\"" + searchterm + "\"";
            }

            TopDocs hits = null;
            Query query2;
            try
            {
                 query2 = queryParser.Parse(searchterm);
                 // Asks for maxcount hits capped at the document count but at least one. For
                 // example, int.MaxValue with 500 documents asks for 500, and an empty index still
                 // asks for 1.
                 hits = searcher.Search(query2, Math.Max(1, Math.Min(maxcount, searcher.IndexReader.MaxDoc)));
            }
            catch
            {
                // A term the parser rejects yields an empty list after the reader and folder are
                // released.
                searcher.IndexReader.Dispose();
                _indexFolder.Dispose();
                return data;
            }
       

            for (int i = 0; i < hits.ScoreDocs.Length; i++)
            {
                if (i >= maxcount)
                {
                    break;
                }

                var doc = searcher.Doc(hits.ScoreDocs[i].Doc);
                var entry = CaldeTia.IO.Serialization.FromString<VFileSystemEntry>(doc.Get("SOURCE"));

                // The files-only filter runs after hits are fetched, so fewer than maxcount
                // entries can come back.
                if (!filesonly || entry.EntryType == VFSEType.File)
                {
                    entry.MatchScore = hits.ScoreDocs[i].Score;
                    data.Add(entry);
                }
            }

            searcher.IndexReader.Dispose();
            _indexFolder.Dispose();

            return data.OrderByDescending(x => x.MatchScore).ToList();
        }


        public void Clear()
        {
            throw new NotImplementedException();
        }

        public bool Contains(VFileSystemEntry item)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(VFileSystemEntry[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public int Count
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsReadOnly
        {
            get { throw new NotImplementedException(); }
        }

        public bool Remove(VFileSystemEntry item)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<VFileSystemEntry> GetEnumerator()
        {
            throw new NotImplementedException();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }



        /// <summary>
        /// Needs at least one search field. A word containing a search field name (case ignored)
        /// and a colon becomes that field plus the text after its first colon. The first match in
        /// searchfields order wins, so with Name before ShortName, shortname:x gives Name:x. and/or
        /// become AND/OR. Other words go to searchfields[0], wrapped in * unless they hold * or +.
        /// For example, foo bar gives Name:*foo* AND Name:*bar*.
        /// </summary>
        public static  string GetSearchQuery(string term, params string[] searchfields)
        {
            string builtquery = string.Empty;

            bool customsyntax = false;
            
            // parse for special search tags which begin with DocType: for example
            // then parse for AND, OR. uppercase AND and OR, lowercase otherwise
            // else use entered "term" and use all searchfields to create Query

            foreach (var stringTerm in term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var compare = stringTerm.ToLower();

                if ((searchfields.Where(x => compare.IndexOf(x.ToLower()) != -1).Count() > 0 && compare.IndexOf(':') != -1) ||
                    compare=="or" ||
                    compare=="and")
                {
                    var field = searchfields.Where(x => compare.IndexOf(x.ToLower()) != -1).FirstOrDefault(); 

                    if (compare == "or" || compare == "and")
                    {
                        customsyntax = true;
                        builtquery += stringTerm.ToUpper() + " ";
                    }
                    else
                    {
                        builtquery += field + ":" + stringTerm.Split(':')[1] + " ";
                    }
                }
                else
                {
                    builtquery += searchfields[0] + ":";

                    if (stringTerm.IndexOf("*") != -1 || stringTerm.IndexOf("+") != -1)
                    {
                        builtquery += stringTerm + " ";
                    }
                    else
                    {
                        builtquery += "*" + stringTerm + "* ";
                    }
                }
            }
            builtquery = builtquery.Trim();

            if (!customsyntax)
            {
                // Each word adds one trailing space and Trim drops the last one, so every space
                // left separates two words.
                builtquery = builtquery.Replace(" ", " AND ");
            }

            return builtquery;
        }
    }
}
