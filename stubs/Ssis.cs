// Stand-in for the SSIS host (Microsoft.SqlServer.DTSPipelineWrap / DTSRuntimeWrap / PipelineHost),
// which no registry serves. It is not the SSIS runtime: it holds the component metadata, IDs,
// lineage IDs, input paths and buffers that the two components use, and no more.
// The real interop interfaces stand here as plain classes of the same names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Runtime.Wrapper
{
    public enum DataType
    {
        DT_I4 = 3,
        DT_R8 = 5,
        DT_BOOL = 11,
        DT_GUID = 72,
        DT_WSTR = 130,
        DT_DBTIMESTAMP = 135
    }
}

namespace Microsoft.SqlServer.Dts.Pipeline
{
    public enum ComponentType
    {
        DestinationAdapter = 1,
        SourceAdapter = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DtsPipelineComponentAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public ComponentType ComponentType { get; set; }
        public string IconResource { get; set; }
        public string Description { get; set; }
    }

    public class PipelineComponent
    {
        // set by the host before it calls the component
        public IDTSComponentMetaData100 ComponentMetaData { get; set; }

        public IDTSBufferManager100 BufferManager => new IDTSBufferManager100(ComponentMetaData);

        public virtual void ProvideComponentProperties() { }

        public virtual DTSValidationStatus Validate() => DTSValidationStatus.VS_ISVALID;

        public virtual void ReinitializeMetaData() { }

        public virtual void OnInputPathAttached(int inputID) { }

        public virtual void PreExecute() { }

        public virtual void PostExecute() { }

        public virtual void ProcessInput(int inputID, PipelineBuffer buffer) { }

        public virtual void PrimeOutput(int outputs, int[] outputIDs, PipelineBuffer[] buffers) { }

        public void RemoveAllInputsOutputsAndCustomProperties()
        {
            ComponentMetaData.InputCollection.RemoveAll();
            ComponentMetaData.OutputCollection.RemoveAll();
            ComponentMetaData.CustomPropertyCollection.RemoveAll();
        }

        // gives the input one input column for the lineage, named and typed as the upstream column
        public IDTSInputColumn100 SetUsageType(int inputID, IDTSVirtualInput100 virtualInput, int lineageID, DTSUsageType usageType)
        {
            // usageType and virtualInput are ignored, so UT_IGNORED still adds or keeps the
            // column, where SSIS removes the input column.
            IDTSInput100 input = ComponentMetaData.InputCollection.GetObjectByID(inputID);
            IDTSInputColumn100 column = input.InputColumnCollection.FirstOrDefault(c => c.LineageID == lineageID);
            if (column == null)
            {
                IDTSOutputColumn100 upstream = input.AttachedOutput.OutputColumnCollection.Single(c => c.LineageID == lineageID);
                column = input.InputColumnCollection.New();
                column.Name = upstream.Name;
                column.LineageID = lineageID;
                column.DataType = upstream.DataType;
                column.IsAssociatedWithOutputColumn = true;
            }
            return column;
        }
    }

    // rows of one buffer; a buffer's columns are laid out as the output it comes from
    public class PipelineBuffer
    {
        readonly int columnCount;
        int current = -1;

        public PipelineBuffer(int columnCount)
        {
            this.columnCount = columnCount;
        }

        public List<object[]> Rows { get; } = new List<object[]>();

        public object this[int columnIndex]
        {
            get { return Rows[current][columnIndex]; }
            set { Rows[current][columnIndex] = value; }
        }

        public bool NextRow() => ++current < Rows.Count;

        public bool IsNull(int columnIndex) => this[columnIndex] == null;

        public void AddRow()
        {
            Rows.Add(new object[columnCount]);
            current = Rows.Count - 1;
        }

        // the host reads the rows added so far; nothing more follows
        public void SetEndOfRowset() { }
    }
}

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    public enum DTSValidationStatus
    {
        VS_ISVALID = 0,
        VS_ISBROKEN = 1
    }

    public enum DTSCustomPropertyExpressionType
    {
        CPET_NONE = 0,
        CPET_NOTIFY = 1
    }

    public enum DTSUsageType
    {
        UT_READONLY = 0,
        UT_READWRITE = 1,
        UT_IGNORED = 2
    }

    public class IDTSObject100
    {
        static int lastID;

        public int ID { get; } = ++lastID;
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class IDTSCollection100<T> : IEnumerable<T> where T : new()
    {
        protected readonly List<T> items = new List<T>();

        public int Count => items.Count;

        public T this[int index] => items[index];

        public T New()
        {
            T item = new T();
            items.Add(item);
            return item;
        }

        public void RemoveAll() => items.Clear();

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class IDTSComponentMetaData100 : IDTSObject100
    {
        public string ContactInfo { get; set; }
        public IDTSInputCollection100 InputCollection { get; } = new IDTSInputCollection100();
        public IDTSOutputCollection100 OutputCollection { get; } = new IDTSOutputCollection100();
        public IDTSCustomPropertyCollection100 CustomPropertyCollection { get; } = new IDTSCustomPropertyCollection100();
        public IDTSRuntimeConnectionCollection100 RuntimeConnectionCollection { get; } = new IDTSRuntimeConnectionCollection100();
    }

    public class IDTSRuntimeConnectionCollection100 : IDTSCollection100<IDTSObject100> { }

    public class IDTSCustomPropertyCollection100 : IDTSCollection100<IDTSCustomProperty100>
    {
        public IDTSCustomProperty100 this[string name] => items.Single(p => p.Name == name);
    }

    public class IDTSCustomProperty100 : IDTSObject100
    {
        public DTSCustomPropertyExpressionType ExpressionType { get; set; }
        public bool EncryptionRequired { get; set; }
        public dynamic Value { get; set; }
    }

    public class IDTSInputCollection100 : IDTSCollection100<IDTSInput100>
    {
        public IDTSInput100 GetObjectByID(int id) => items.Single(i => i.ID == id);
    }

    public class IDTSOutputCollection100 : IDTSCollection100<IDTSOutput100> { }

    public class IDTSInput100 : IDTSObject100
    {
        // the host's part: the upstream output whose path ends at this input
        public IDTSOutput100 AttachedOutput { get; set; }
        public int Buffer => AttachedOutput.Buffer;
        public IDTSExternalMetadataColumnCollection100 ExternalMetadataColumnCollection { get; } = new IDTSExternalMetadataColumnCollection100();
        public IDTSInputColumnCollection100 InputColumnCollection { get; } = new IDTSInputColumnCollection100();

        /// <summary>
        /// The virtual columns carry only LineageID, whereas SSIS virtual input columns also carry
        /// name, data type and length.
        /// </summary>
        public IDTSVirtualInput100 GetVirtualInput() => new IDTSVirtualInput100
        {
            VirtualInputColumnCollection = (AttachedOutput?.OutputColumnCollection ?? new IDTSOutputColumnCollection100()).Select(c => new IDTSVirtualInputColumn100 { LineageID = c.LineageID }).ToList()
        };
    }

    public class IDTSOutput100 : IDTSObject100
    {
        public int Buffer => ID;
        public IDTSExternalMetadataColumnCollection100 ExternalMetadataColumnCollection { get; } = new IDTSExternalMetadataColumnCollection100();
        public IDTSOutputColumnCollection100 OutputColumnCollection { get; } = new IDTSOutputColumnCollection100();
    }

    public class IDTSExternalMetadataColumnCollection100 : IDTSCollection100<IDTSExternalMetadataColumn100>
    {
        public bool IsUsed { get; set; }
    }

    public class IDTSExternalMetadataColumn100 : IDTSObject100
    {
        public DataType DataType { get; set; }
        public int Length { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
        public IDTSCustomPropertyCollection100 CustomPropertyCollection { get; } = new IDTSCustomPropertyCollection100();
    }

    public class IDTSInputColumnCollection100 : IDTSCollection100<IDTSInputColumn100> { }

    public class IDTSInputColumn100 : IDTSObject100
    {
        public int LineageID { get; set; }
        public DataType DataType { get; set; }
        public int ExternalMetadataColumnID { get; set; }
        public bool IsAssociatedWithOutputColumn { get; set; }
    }

    public class IDTSOutputColumnCollection100 : IDTSCollection100<IDTSOutputColumn100> { }

    public class IDTSOutputColumn100 : IDTSObject100
    {
        public int LineageID => ID;
        public DataType DataType { get; private set; }
        public int ExternalMetadataColumnID { get; set; }
        public IDTSCustomPropertyCollection100 CustomPropertyCollection { get; } = new IDTSCustomPropertyCollection100();

        public void SetDataTypeProperties(DataType eDataType, int iLength, int iPrecision, int iScale, int iCodePage)
        {
            // Only the data type is kept. Length, precision, scale and code page are dropped,
            // where SSIS stores them on the column.
            DataType = eDataType;
        }
    }

    public class IDTSVirtualInput100
    {
        public List<IDTSVirtualInputColumn100> VirtualInputColumnCollection { get; set; }
    }

    public class IDTSVirtualInputColumn100
    {
        public int LineageID { get; set; }
    }

    // finds a column's index in the buffer of an output, or of the upstream output of an input
    public class IDTSBufferManager100
    {
        readonly IDTSComponentMetaData100 metaData;

        public IDTSBufferManager100(IDTSComponentMetaData100 metaData)
        {
            this.metaData = metaData;
        }

        public int FindColumnByLineageID(int hBufferType, int lineageID)
        {
            IDTSOutput100 output = metaData.OutputCollection.Concat(metaData.InputCollection.Select(i => i.AttachedOutput)).First(o => o != null && o.Buffer == hBufferType);
            return output.OutputColumnCollection.ToList().FindIndex(c => c.LineageID == lineageID);
        }
    }
}
