/*
 * Job is a storable record of one unit of work. It holds which Method to run on which Target,
 * Arguments going in and Results coming out, a Status, and details such as folder, files, size and
 * a raw Blob. Every constructor creates empty Arguments and Results, so a new job can be read or
 * added to without null checks.
 */
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.DataStore.Model;

namespace CaldeTia.Jobs
{
    public class Job : StorableObject
    {
        public Job()
        {
            Results = new VariableCollection();
            Arguments = new VariableCollection();
        }

        /// <summary>
        /// Stores one argument under argumentname; Method and Target are left null.
        /// </summary>
        public Job(string argumentname, string argument)
        {
            Results = new VariableCollection();
            Arguments = new VariableCollection();

            Arguments.Add(new Variable()
            {
                Key = argumentname,
                Value = argument
            });
        }

        /// <summary>
        /// The given Variable becomes the only argument. Method is the value JobConsumersFactory
        /// compares against consumer names.
        /// </summary>
        public Job(string target, string method, Variable argument)
        {
            Results = new VariableCollection();
            Arguments = new VariableCollection();

            Arguments.Add(argument);
            Method = method;
            Target = target;
        }

        public InfrastructureNode TargetNode
        {
            get;
            set;
        }


        public int Id
        {
            get;
            set;
        }

        public int ThreadIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as Unknown, the enum's first member. BaseJobConsumer.Consume changes it to
        /// Completed unless a consumer set Failed.
        /// </summary>
        public JobStatus Status
        {
            get;
            set;
        }

        public string Method
        {
            get;
            set;
        }

        public VariableCollection Arguments
        {
            get;
            set;
        }

        public string StatusMessage
        {
            get;
            set;
        }

        public string Source
        {
            get;
            set;
        }

        public string Target
        {
            get;
            set;
        }

        public string VMUniqueId 
        {
            get;
            set;
        }

        public bool UseVSSShadowCopy
        {
            get;
            set;
        }

        public string Folder
        {
            get;
            set;
        }

        public long Size
        {
            get;
            set;
        }

        /// <summary>
        /// No constructor assigns Files, so it stays null until set.
        /// </summary>
        public List<string> Files 
        {
            get;
            set;
        }

        public int AgentId 
        {
            get;
            set;
        }

        public bool Async
        { 
            get;
            set;
        }

        public VariableCollection Results
        {
            get;
            set;
        }

        public byte[] Blob 
        {
            get;
            set;
        }		
    }
}
