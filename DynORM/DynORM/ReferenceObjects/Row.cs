using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using DynORM.ValueObjects;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using DynORM.TypeMappingSubsystem;

namespace DynORM.ReferenceObjects
{
	[XmlRoot( ElementName = RowTag )]
	public class Row : IRow, IORMObject, IXmlSerializable
	{
		public const string RowTag = "Row";
		public const string RowTableNameAttr = "TableName";

		public const string RowForeignKeysTag = "ForeignKeys";
		public const string RowFieldsTag = "Fields";


		private IPrimaryKey primaryKey = null;
		private List<IForeignKey> foreignKeys = new List<IForeignKey>();
		private List<IField> fields = new List<IField>();


		/// <summary>
		/// Creates row by structure described in descriptor with specified values.
		/// About structure: All relations are sorted by name: specified values of properties from first relation 
		/// are taken to create a relation, then the whole set is truncated by respectively count of properties of first relarion,
		/// after that the properties of next relation are taken for it etc.
		/// After all relations are created then all fields from descriptor are filled with values.
		/// </summary>
		public Row( IRowDescriptor rowDescriptor, params object[] values )
		{
			// values is consumed in one pass: relations first, ordered by name, then plain fields
			// ordered by name. The caller must supply values in that same order, and an array that
			// is too short throws IndexOutOfRangeException partway through construction.
			int currentIndex = 0;
			foreach ( IRelationDescriptor rd in
						from rd in rowDescriptor.RelationDescriptors
						orderby rd.Name
						select rd )
			{
				if ( rd.RelationType == RelationType.ForeignKey )
				{
					// Example: a foreign key over 2 fields consumes 4 entries from values, so with
					// currentIndex at 3 the next relation starts reading at index 7.
					int relationObjectsCount = rd.FieldDescriptors.Count() * 2; // two values for each field: its own value, then (after all of those) the related field's value.
					object[] relationObjectValues = new object[ relationObjectsCount ];
					for ( int i = 0; i < relationObjectsCount; i++ )
						relationObjectValues[ i ] = values[ currentIndex++ ];
					this.foreignKeys.Add( new ForeignKey( ( ForeignKeyDescriptor )rd, relationObjectValues ) );
				}
				else if ( rd.RelationType == RelationType.PrimaryKey )
				{
					// If the descriptor holds more than one primary key relation, each one
					// consumes its values, but only the last one is kept.
					int relationObjectsCount = rd.FieldDescriptors.Count(); // one value for each field, i.e. type of field isn't stored.
					object[] relationObjectValues = new object[ relationObjectsCount ];
					for ( int i = 0; i < relationObjectsCount; i++ )
						relationObjectValues[ i ] = values[ currentIndex++ ];
					this.primaryKey = new DynORM.ValueObjects.PrimaryKey( ( PrimaryKeyDescriptor )rd, relationObjectValues );
				}
				else
					throw new Exception( "Relation type not supported." );
			}

			foreach ( IFieldDescriptor fd in (
						from fd in rowDescriptor.FieldDescriptors
						orderby fd.FieldName
						select fd ) )
				this.fields.Add( new Field( fd, values[ currentIndex++ ] ) );
		}

		/// <summary>
		/// Creates row with specified primary key. Foreign keys and fields
		/// are taken from descriptor and filled with default values of their types.
		/// </summary>
		public Row( IPrimaryKey pk, IRowDescriptor rowDescriptor )
		{
			// Set specified primary key.
			this.primaryKey = pk;

			// Add foreign keys with default values.
			foreach ( IRelationDescriptor d in rowDescriptor.RelationDescriptors )
				if ( d.RelationType == RelationType.ForeignKey )
				{
					// Container to store values of FKD.
					List<object> localValues = new List<object>();
					List<object> relatedValues = new List<object>();

					foreach ( KeyValuePair<int, IFieldDescriptor> fd in d.FieldDescriptors )
					{	// For each field.
						localValues.Add( Types.GetDefaultValue( fd.Value.FieldType ) );
						relatedValues.Add( Types.GetDefaultValue( fd.Value.FieldType ) );
					}

					// Two entries per field, as the first constructor passes them.
					this.foreignKeys.Add( new ForeignKey( ( ForeignKeyDescriptor )d, localValues.Concat<object>( relatedValues ) ) );
				}

			// Add fields with default values.
			foreach ( IFieldDescriptor fd in rowDescriptor.FieldDescriptors )
				this.fields.Add( new Field( fd, Types.GetDefaultValue( fd.FieldType ) ) );
		}

		public Row( IEnumerable<IField> fields, IEnumerable<IRelation> relations )
		{
			// Exactly one primary key relation is required. Zero also throws, even though the
			// message mentions only "more than one".
			if ( relations.Count( ( r ) => r.RelationType == RelationType.PrimaryKey ) != 1 )
				throw new Exception( "Cannot create row which contains more then one primary key constraint." );

			// Every relation that is not a primary key is cast to IForeignKey, so any other
			// relation type fails with InvalidCastException.
			foreach ( IRelation r in relations )
				if ( r.RelationType == RelationType.PrimaryKey )
					this.primaryKey = ( IPrimaryKey )r;
				else
					this.foreignKeys.Add( ( IForeignKey )r );

			foreach ( IField f in fields )
				this.fields.Add( f );
		}

		/// <summary>
		/// Arguments are stored as given, with no checks. pk may be null, which is what
		/// CreateFromXml passes when the XML has no PrimaryKey element.
		/// </summary>
		public Row( IPrimaryKey pk, IEnumerable<IField> fields, IEnumerable<IForeignKey> fks )
		{
			this.primaryKey = pk;

			foreach ( IForeignKey fk in fks )
				this.foreignKeys.Add( fk );

			foreach ( IField f in fields )
				this.fields.Add( f );
		}

		private Row()
		{
		}

		#region IRow Members

		public string TableName
		{
			// Throws NullReferenceException while the primary key is null, which also affects
			// GetDescriptor and WriteXml.
			get { return this.primaryKey.TableName; }
		}

		public IPrimaryKey PrimaryKey
		{
			get { return this.primaryKey; }
		}

		/// <summary>
		/// Lookup ignores case. Foreign key fields are searched before plain fields, so a plain
		/// field that shares a name with a foreign key field can never be read or written through
		/// this indexer.
		/// </summary>
		public object this[ string fieldName ]
		{
			get
			{
				IField tempField = default( IField );

				// Try to find in any foreign key.
				foreach ( IForeignKey cfk in this.foreignKeys )
				{
					tempField = cfk.Fields.FirstOrDefault( ( kv ) => string.Compare( kv.Value.FieldName, fieldName, StringComparison.OrdinalIgnoreCase ) == 0 ).Value;
					if ( tempField != null )
						return tempField.FieldValue;
				}

				// Try to find as an object field.
				tempField = this.fields.Find( ( match ) => string.Compare( match.FieldName, fieldName, StringComparison.OrdinalIgnoreCase ) == 0 );

				if ( tempField != null )
					return tempField.FieldValue;
				else
					throw new Exception( string.Format( "Field {0} was not fould.", fieldName ) );
			}

			// Keys and fields are replaced rather than modified in place. The foreign key list is
			// swapped in only after the loop, so the list is never changed while it is being
			// enumerated.
			set
			{
				IField tempField = default( IField );
				bool modified = false;
				IForeignKey replacer = null;
				List<IForeignKey> newForeignKeys = new List<IForeignKey>();

				// Try to find in any foreign key.
				foreach ( IForeignKey fk in this.foreignKeys )
				{
					tempField = fk.Fields.FirstOrDefault( ( kv ) => string.Compare( kv.Value.FieldName, fieldName, StringComparison.OrdinalIgnoreCase ) == 0 ).Value;
					if ( tempField != null )
					{
						// Every foreign key that contains the field name is updated, not just the
						// first one.
						replacer = ( IForeignKey )AuxRelation.ChangeFieldInRelation( fk, ( FieldDescriptor )tempField.GetDescriptor(), value );
						newForeignKeys.Add( replacer );
						modified = true;
					}
					else
					{
						newForeignKeys.Add( fk );
					}
				}

				if ( modified )
				{
					this.foreignKeys = newForeignKeys;
				}
				else
				{
					// Try to find as an object field.
					tempField = this.fields.Find( ( match ) => string.Compare( match.FieldName, fieldName, StringComparison.OrdinalIgnoreCase ) == 0 );

					if ( tempField != null )
					{
						// Removing the field and adding it again moves it to the end of the list,
						// so field order, as seen by Fields and in the XML output, changes after
						// each assignment.
						this.fields.Remove( tempField );

						Field newField = new Field( ( FieldDescriptor )tempField.GetDescriptor(), value );
						this.fields.Add( newField );
					}
					else
						throw new Exception( string.Format( "Field {0} was not fould.", fieldName ) );
				}
			}
		}

		public IEnumerable<IField> Fields
		{
			get { return this.fields; }
		}

		public IEnumerable<IForeignKey> ForeignKeys
		{
			get { return this.foreignKeys; }
		}

		public IEnumerable<IRelation> Relations
		{
			get
			{
				List<IRelation> relations = new List<IRelation>();
				relations.AddRange( this.foreignKeys );
				// The primary key is always added last, after all foreign keys, even when it is
				// null.
				relations.Add( this.primaryKey );
				return relations;
			}
		}

		# endregion

		#region IORMObject Members

		public CheckIntegrityResult CheckValuesIntegrity( bool usePredefinedConvention )
		{
			CheckIntegrityResult success = new CheckIntegrityResult( true, string.Empty );
			// Structure is validated before values; a structural failure is returned as is,
			// without an inner result.
			CheckIntegrityResult result = GetDescriptor().CheckStructureIntegrity( false ); // Structure only.
			if ( result != success )
				return result;

			foreach ( IField field in Fields )
			{
				// Each failing check is run a second time so its result can be attached as the
				// inner result.
				if ( field.CheckValuesIntegrity( false ) != success )
					return new CheckIntegrityResult( false, "A field contained in the row failed its integrity check. See inner CheckIntegrityResult.", field.CheckValuesIntegrity( false ) );
			}

			foreach ( IRelation relation in Relations )
			{
				if ( relation.CheckValuesIntegrity( false ) != success )
					return new CheckIntegrityResult( false, "A relation contained in the row failed its integrity check. See inner CheckIntegrityResult.", relation.CheckValuesIntegrity( false ) );
			}

			return success;
		}

		public IORMObjectDescriptor GetDescriptor()
		{
			List<IFieldDescriptor> fields = new List<IFieldDescriptor>();
			List<IRelationDescriptor> relations = new List<IRelationDescriptor>();

			foreach ( IField field in Fields )
				fields.Add( ( IFieldDescriptor )field.GetDescriptor() );

			foreach ( IRelation relation in Relations )
				relations.Add( ( IRelationDescriptor )relation.GetDescriptor() );

			return new RowDescriptor( TableName, fields, relations );
		}

		#endregion

		#region IXmlSerializable members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml( XmlReader reader )
		{
			// Reading starts at the current node rather than calling Read first, so the reader may
			// be positioned on the Row element itself. Wrapper elements fall through to the next
			// Read, and the loop stops at the Row end element.
			do
			{
				switch ( reader.NodeType )
				{
					case XmlNodeType.Element:
						if ( string.Compare( reader.Name, Row.RowTag, StringComparison.OrdinalIgnoreCase ) == 0 ) // Skip row tag.
						{
							// An empty Row element has no end tag, so returning here is the only
							// way to stop without consuming the nodes that follow it.
							if ( reader.IsEmptyElement ) return; // Is empty element maybe?
							break;
						}

						if ( string.Compare( reader.Name, "PrimaryKey", StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							// The reader is positioned on the child element when it is handed to
							// the child's CreateFromXml, and the loop continues from wherever that
							// call leaves the reader.
							DynORM.ValueObjects.PrimaryKey pk = DynORM.ValueObjects.PrimaryKey.CreateFromXml( reader );
							this.primaryKey = pk;
						}
						else if ( string.Compare( reader.Name, Row.RowForeignKeysTag, StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							break; // Skip tag for foreign keys to match.
						}
						else if ( string.Compare( reader.Name, "ForeignKey", StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							ForeignKey fk = ForeignKey.CreateFromXml( reader );
							// ReadXml appends to the existing lists and does not clear them first,
							// so it is meant to be called on a fresh instance.
							this.foreignKeys.Add( fk );
						}
						else if ( string.Compare( reader.Name, Row.RowFieldsTag, StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							break; // Skip tag for fields to match.
						}
						else if ( string.Compare( reader.Name, "Field", StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							Field tempField = Field.CreateFromXml( reader );
							this.fields.Add( tempField );
						}
						break;

					case XmlNodeType.EndElement:
						if ( string.Compare( reader.Name, Row.RowTag, StringComparison.OrdinalIgnoreCase ) == 0 ) return;
						break;
				}
			} while ( reader.Read() );
		}

		/// <summary>
		/// Creates from xml node. Uses first childs of type PrimaryKey, ForeignKey and Field,
		/// other child nodes are not supported.
		/// </summary>
		/// <param name="reader">Xml reader.</param>
		public static Row CreateFromXml( XmlReader reader )
		{
			// CreateFromXml mirrors ReadXml but collects the parts into locals and builds the row
			// through the unchecked constructor. If the input ends before the Row end tag,
			// whatever was read so far is returned.
			IPrimaryKey outerPk = null;
			List<IForeignKey> fks = new List<IForeignKey>();
			List<IField> fld = new List<IField>();
			do
			{
				switch ( reader.NodeType )
				{
					case XmlNodeType.Element:
						if ( string.Compare( reader.Name, Row.RowTag, StringComparison.OrdinalIgnoreCase ) == 0 ) // Skip row tag.
						{
							if ( reader.IsEmptyElement )
								return new Row( outerPk, fld, fks ); // Is empty element maybe?
							break;
						}

						if ( string.Compare( reader.Name, "PrimaryKey", StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							DynORM.ValueObjects.PrimaryKey pk = DynORM.ValueObjects.PrimaryKey.CreateFromXml( reader );
							outerPk = pk;
						}
						else if ( string.Compare( reader.Name, Row.RowForeignKeysTag, StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							break; // Skip tag for foreign keys to match.
						}
						else if ( string.Compare( reader.Name, "ForeignKey", StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							ForeignKey fk = ForeignKey.CreateFromXml( reader );
							fks.Add( fk );
						}
						else if ( string.Compare( reader.Name, Row.RowFieldsTag, StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							break; // Skip tag for fields to match.
						}
						else if ( string.Compare( reader.Name, "Field", StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							Field tempField = Field.CreateFromXml( reader );
							fld.Add( tempField );
						}
						break;

					case XmlNodeType.EndElement:
						if ( string.Compare( reader.Name, Row.RowTag, StringComparison.OrdinalIgnoreCase ) == 0 )
							return new Row( outerPk, fld, fks );
						break;
				}
			} while ( reader.Read() );
			// just in case try default.
			return new Row( outerPk, fld, fks );
		}

		public void WriteXml( XmlWriter writer )
		{
			// WriteXml assumes the caller has already opened the Row element. The TableName
			// attribute must be written before any child element.
			writer.WriteAttributeString( RowTableNameAttr, TableName );

			writer.WriteStartElement( "PrimaryKey" );
			( ( DynORM.ValueObjects.PrimaryKey )this.primaryKey ).WriteXml( writer );
			writer.WriteEndElement();

			// The wrapper elements are left out when a list is empty. The readers above accept
			// either form because they skip the wrappers.
			if ( this.ForeignKeys.Count() > 0 )
			{
				writer.WriteStartElement( Row.RowForeignKeysTag );
				foreach ( ForeignKey fk in this.ForeignKeys )
				{
					writer.WriteStartElement( "ForeignKey" );
					fk.WriteXml( writer );
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			if ( this.Fields.Count() > 0 )
			{
				writer.WriteStartElement( Row.RowFieldsTag );
				foreach ( Field f in this.Fields )
				{
					writer.WriteStartElement( "Field" );
					f.WriteXml( writer );
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		#endregion
	}
}
