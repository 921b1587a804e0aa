/*
 * Maps row descriptors, which describe a table's name, columns and primary and foreign key
 * relations, to and from database schema through an IDAL chosen per call by ChooseDAL. Store
 * validates a descriptor and then either creates the table or diffs it against the stored
 * structure, running the drop pass before the add pass. Retrieve and IsExistsInDB read structures
 * back and reject any that fail their integrity check, while Drop removes a table outright. No
 * state is shared between calls; each method, including each private pass, builds its own DAL
 * instance.
 */
using System;
using System.Collections.Generic;
using DynORM.Enums;
using DynORM.DAL;
using DynORM.ValueObjects;
using DynORM.Interfaces;
using DynORM.DAL.Interfaces;

namespace DynORM.Mappers
{
    public static class RowDescriptorMapper
    {
        #region Public methods

        /// <summary>
        /// Any value other than MSSQL, PostgreSQL, MySQL or Oracle throws, so every public method
        /// here fails before touching the database for an unsupported kind.
        /// </summary>
        public static IDAL ChooseDAL(DBMSTypes rdbmsKind)
        {
            // Initialized to null only to satisfy definite assignment; every branch below either
            // assigns it or throws.
            IDAL result = null;

            if (rdbmsKind == DBMSTypes.MSSQL)
                result = new DAL_MSSQL();
            else if (rdbmsKind == DBMSTypes.PostgreSQL)
                result = new DAL_PostgreSQL();
            else if (rdbmsKind == DBMSTypes.MySQL)
                result = new DAL_MySQL();
            else if (rdbmsKind == DBMSTypes.Oracle)
                result = new DAL_Oracle();
            else
                throw new Exception("RDBMS type is not supported.");

            return result;
        }
        
        /// <summary>
        /// Validation comes first, so an inconsistent descriptor throws with its own Reason before
        /// any DAL is created or any database call is made.
        /// </summary>
        public static void Store(
            string connectionString, DBMSTypes rdbmsKind, IRowDescriptor rowDescriptor)
        {
            // Check whether descriptor represents correct data
            CheckIntegrityResult integrityCheckResult = rowDescriptor.CheckStructureIntegrity();
            if (!integrityCheckResult.Result)
                throw new Exception(integrityCheckResult.Reason);

            // Choose the appropriate DAL
            IDAL dal = ChooseDAL(rdbmsKind);

            // When the table is missing, the whole descriptor is created in one call; otherwise
            // the schema is changed one column and one constraint at a time.
            if (dal.CheckTable(connectionString, rowDescriptor.TableName) == false)
            {
                // CREATE a new table the row descriptor represents
                dal.CreateTable(connectionString, rowDescriptor);
            }
            else
            {
                // Compare with an existing table structure

                // Retrieve a structure of a table which has the same name with the table the descriptor represent
                IRowDescriptor storedRowDesc = dal.SelectTableStructure(connectionString, rowDescriptor.TableName);

                // Drops run before adds. With stored fields {A, B} and new fields {B, C}, A is
                // dropped, C is added and B is left alone; a field whose descriptors differ under
                // == is dropped and then added back as a new column.
                DropRemovedFieldsAndRelations(connectionString, rdbmsKind, rowDescriptor, storedRowDesc);
                AddCreatedFieldsAndRelations(connectionString, rdbmsKind, rowDescriptor, storedRowDesc);
            }
        }

        /// <summary>
        /// Returns null when SelectTableStructure finds no table, which IsExistsInDB relies on; an
        /// existing table whose structure fails the integrity check throws instead of returning.
        /// </summary>
        public static IRowDescriptor Retrieve(string connectionString, DBMSTypes rdbmsKind, string tableName)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            IRowDescriptor rowDesc = dal.SelectTableStructure(connectionString, tableName);
            
            if (rowDesc == null)
                return null;

            CheckIntegrityResult integrityCheckResult = rowDesc.CheckStructureIntegrity();
            if (!integrityCheckResult.Result)
                throw new Exception(integrityCheckResult.Reason);

            return rowDesc;
        }

        /// <summary>
        /// Walks the enumerable once to validate it and then returns that same enumerable; a single
        /// invalid table makes the whole call throw, so callers get all structures or none.
        /// </summary>
        public static IEnumerable<IRowDescriptor> Retrieve(string connectionString, DBMSTypes rdbmsKind)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            IEnumerable<IRowDescriptor> rowDescEnumerable = dal.GetAllTablesStructure(connectionString);

            // Check the integrity for each table structure
            // If any structure is invalid them an exception will be throwed
            foreach (IRowDescriptor rowDesc in rowDescEnumerable)
            {
                CheckIntegrityResult integrityCheckResult = rowDesc.CheckStructureIntegrity();
                if (!integrityCheckResult.Result)
                    throw new Exception(integrityCheckResult.Reason);
            }

            return rowDescEnumerable;
        }

        /// <summary>
        /// No integrity or existence check is made here; the outcome for a missing table is
        /// whatever the DAL's DropTable does.
        /// </summary>
        public static void Drop(string connectionString, DBMSTypes rdbmsKind, string tableName)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            dal.DropTable(connectionString, tableName);
        }

        public static bool IsExistsInDB(
            IRowDescriptor rowDescriptor, string connectionString, DBMSTypes rdbmsKind)
        {
            return IsExistsInDB(rowDescriptor.TableName, connectionString, rdbmsKind);
        }

        /// <summary>
        /// Because Retrieve throws on a failed integrity check, this can throw rather than return
        /// false for a table that exists but has an invalid structure.
        /// </summary>
        public static bool IsExistsInDB(
            string tableName, string connectionString, DBMSTypes rdbmsKind)
        {
            IRowDescriptor rowDescriptor = RowDescriptorMapper.Retrieve(connectionString, rdbmsKind, tableName);

            if (rowDescriptor != null)
                return true;
            else
                return false;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Removes from the database every stored column and constraint that has no == match in the
        /// new descriptor, comparing each stored item against every new one (stored count times new
        /// count comparisons).
        /// </summary>
        private static void DropRemovedFieldsAndRelations(
            string connectionString, DBMSTypes rdbmsKind, 
            IRowDescriptor rowDescriptor, IRowDescriptor storedRowDesc)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            // Drop all fields being removed
            foreach (FieldDescriptor storedFieldDesc in storedRowDesc.FieldDescriptors)
            {
                bool dropped = true;
                foreach (FieldDescriptor fieldDesc in rowDescriptor.FieldDescriptors)
                {
                    if (fieldDesc == storedFieldDesc)
                    {
                        dropped = false;
                        break;
                    }
                }

                if (dropped)
                    dal.DropColumn(connectionString, rowDescriptor.TableName, storedFieldDesc);
            }

            // Drop all relations being removed
            foreach (IRelationDescriptor storedRelDesc in storedRowDesc.RelationDescriptors)
            {
                // Relations match only when both sides have the same RelationType and compare
                // equal after casting to the matching concrete descriptor class; a primary key
                // never matches a foreign key.
                bool dropped = true;
                foreach (IRelationDescriptor relDesc in rowDescriptor.RelationDescriptors)
                {
                    if (relDesc.RelationType == RelationType.PrimaryKey && 
                        storedRelDesc.RelationType == RelationType.PrimaryKey &&
                        (PrimaryKeyDescriptor)relDesc == (PrimaryKeyDescriptor)storedRelDesc)
                    {
                        dropped = false;
                        break;
                    }
                    else if (relDesc.RelationType == RelationType.ForeignKey &&
                        storedRelDesc.RelationType == RelationType.ForeignKey &&
                        (ForeignKeyDescriptor)relDesc == (ForeignKeyDescriptor)storedRelDesc)
                    {
                        dropped = false;
                        break;
                    }
                }

                // Only foreign and primary key relations are dropped; a stored relation of any
                // other type stays in place even when unmatched.
                if (dropped)
                {
                    if (storedRelDesc.RelationType == RelationType.ForeignKey)
                        dal.DropForeignKeyConstraint(
                            connectionString, (IForeignKeyDescriptor)storedRelDesc);
                    else if (storedRelDesc.RelationType == RelationType.PrimaryKey)
                        dal.DropPrimaryKeyConstraint(
                            connectionString, (IPrimaryKeyDescriptor)storedRelDesc);
                }
            }
        }

        /// <summary>
        /// Mirror of the drop pass: each new column or constraint without an == match among the
        /// stored ones is added. Store calls it after DropRemovedFieldsAndRelations, so additions
        /// happen only after removed items are gone.
        /// </summary>
        private static void AddCreatedFieldsAndRelations(
            string connectionString, DBMSTypes rdbmsKind,
            IRowDescriptor rowDescriptor, IRowDescriptor storedRowDesc)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            // Add all new fields
            foreach (FieldDescriptor fieldDesc in rowDescriptor.FieldDescriptors)
            {
                bool added = true;
                foreach (FieldDescriptor storedFieldDesc in storedRowDesc.FieldDescriptors)
                {
                    if (fieldDesc == storedFieldDesc)
                    {
                        added = false;
                        break;
                    }
                }

                // New columns are added before any new constraint, because the field loop finishes
                // before the relation loop starts.
                if (added)
                    dal.AddColumn(connectionString, rowDescriptor.TableName, fieldDesc);
            }

            // Add all new relations
            foreach (IRelationDescriptor relDesc in rowDescriptor.RelationDescriptors)
            {
                bool added = true;
                foreach (IRelationDescriptor storedRelDesc in storedRowDesc.RelationDescriptors)
                {
                    if (relDesc.RelationType == RelationType.PrimaryKey &&
                        storedRelDesc.RelationType == RelationType.PrimaryKey &&
                        (PrimaryKeyDescriptor)relDesc == (PrimaryKeyDescriptor)storedRelDesc)
                    {
                        added = false;
                        break;
                    }
                    else if (relDesc.RelationType == RelationType.ForeignKey &&
                        storedRelDesc.RelationType == RelationType.ForeignKey &&
                        (ForeignKeyDescriptor)relDesc == (ForeignKeyDescriptor)storedRelDesc)
                    {
                        added = false;
                        break;
                    }
                }

                // Unmatched relations of types other than foreign or primary key are skipped
                // without error.
                if (added)
                {
                    if (relDesc.RelationType == RelationType.ForeignKey)
                        dal.AddForeignKeyConstraint(
                            connectionString, (IForeignKeyDescriptor)relDesc);
                    else if (relDesc.RelationType == RelationType.PrimaryKey)
                        // Do not drop constraint automatically due to it could deleted by AddColumn method
                        dal.AddPrimaryKeyConstraint(
                            connectionString, (IPrimaryKeyDescriptor)relDesc, false);
                }
            }
        }

        #endregion
    }
}
