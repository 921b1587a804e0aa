/*
 * Tracks rows and row descriptors through a unit of work in four lists each: new, clean, dirty and
 * deleted. Commit writes the pending work through RowMapper and RowDescriptorMapper. Register
 * calls move an object between the lists. Rows are matched by PrimaryKey equality and descriptors
 * by table name, ignoring case, so the lists hold keys rather than object identities. Commit moves
 * new and dirty entries to clean and empties the pending lists, while Rollback empties the pending
 * lists and leaves the clean ones as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using DynORM.Mappers;
using GenericClient.Interfaces;

namespace GenericClient.ObjectManagement
{
    public class UnitOfWork : IUnitOfWork
    {
        /// <summary>
        /// Supplies the connection string and DBMS type for every mapper call made in Commit.
        /// </summary>
        private IConnection connection;
        /// <summary>
        /// Row state lists, matched by PrimaryKey.Equals; the Register methods keep a key in at
        /// most one of them.
        /// </summary>
        private List<IRow> rowsNew = new List<IRow>();
        private List<IRow> rowsClean = new List<IRow>();
        private List<IRow> rowsDirty = new List<IRow>();
        private List<IRow> rowsDeleted = new List<IRow>();

        /// <summary>
        /// Descriptor state lists, matched by TableName ignoring case, so "Orders" and "ORDERS"
        /// count as the same descriptor.
        /// </summary>
        private List<IRowDescriptor> rowDescriptorsNew = new List<IRowDescriptor>();
        private List<IRowDescriptor> rowDescriptorsClean = new List<IRowDescriptor>();
        private List<IRowDescriptor> rowDescriptorsDirty = new List<IRowDescriptor>();
        private List<IRowDescriptor> rowDescriptorsDeleted = new List<IRowDescriptor>();

        public UnitOfWork(IConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Registering a row that is already new does nothing, but a key already tracked as clean,
        /// dirty or deleted is rejected with an exception.
        /// </summary>
        public void RegisterNew(IRow row)
        {
            if (IsClean(row) || IsDeleted(row) || IsDirty(row))
                throw new Exception("Not really new object is being registered as new.");

            if (!IsNew(row))
                rowsNew.Add(row);
        }

        /// <summary>
        /// Follows the same rules as the row overload, keyed by table name.
        /// </summary>
        public void RegisterNew(IRowDescriptor rowDescriptor)
        {
            if (IsClean(rowDescriptor) || IsDeleted(rowDescriptor) || IsDirty(rowDescriptor))
                throw new Exception("Not really new object is being registered as new.");

            if (!IsNew(rowDescriptor))
                rowDescriptorsNew.Add(rowDescriptor);
        }

        public void RegisterClean(IRow row)
        {
            // A new object stays new, because it still has to be inserted as a whole on commit.
            // A deleted one is taken back out of the deletion set, as ObjManFacade does on reading it.
            if (IsNew(row))
                return;
            else if (IsDeleted(row))
                rowsDeleted.RemoveAll(r => r.PrimaryKey.Equals(row.PrimaryKey));
            else if (IsDirty(row))
                throw new Exception("Dirty object is being registered as clean.");

            // Covers both an untracked row and one just taken out of the deleted list, which ends
            // up clean.
            if (!IsClean(row))
                rowsClean.Add(row);
        }

        /// <summary>
        /// Mirrors the row overload; restoring a deleted descriptor removes every deleted entry
        /// with the same table name.
        /// </summary>
        public void RegisterClean(IRowDescriptor rowDescriptor)
        {
            if (IsNew(rowDescriptor))
                return;
            else if (IsDeleted(rowDescriptor))
                rowDescriptorsDeleted.RemoveAll(rd => string.Compare(rd.TableName,
                    rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
            else if (IsDirty(rowDescriptor))
                throw new Exception("Dirty object is being registered as clean.");

            if (!IsClean(rowDescriptor))
                rowDescriptorsClean.Add(rowDescriptor);
        }

        /// <summary>
        /// A clean row moves to dirty and an untracked row goes straight to dirty. A new row stays
        /// new because it is inserted in full anyway, and a deleted row stays deleted.
        /// </summary>
        public void RegisterDirty(IRow row)
        {
            if (IsDeleted(row) || IsNew(row))
                return;
            else if (IsClean(row))
                rowsClean.RemoveAll(r => r.PrimaryKey.Equals(row.PrimaryKey));

            if (!IsDirty(row))
                rowsDirty.Add(row);
        }

        /// <summary>
        /// Mirrors the row overload, using case-insensitive table name matching.
        /// </summary>
        public void RegisterDirty(IRowDescriptor rowDescriptor)
        {
            if (IsDeleted(rowDescriptor) || IsNew(rowDescriptor))
                return;
            else if (IsClean(rowDescriptor))
                rowDescriptorsClean.RemoveAll(rd => string.Compare(rd.TableName,
                    rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);

            if (!IsDirty(rowDescriptor))
                rowDescriptorsDirty.Add(rowDescriptor);
        }

        /// <summary>
        /// A new row was never written, so deleting it just drops it from the new list and nothing
        /// is queued for deletion; afterwards its state is Unknown.
        /// </summary>
        public void RegisterDeleted(IRow row)
        {
            if (IsNew(row))
            {
                rowsNew.RemoveAll(r => r.PrimaryKey.Equals(row.PrimaryKey));
                return;
            }
            else
            {
                // A row is taken out of clean or dirty, whichever holds it, before it is queued
                // for deletion.
                if (IsClean(row))
                    rowsClean.RemoveAll(r => r.PrimaryKey.Equals(row.PrimaryKey));
                if (IsDirty(row))
                    rowsDirty.RemoveAll(r => r.PrimaryKey.Equals(row.PrimaryKey));
            }

            if (!IsDeleted(row))
                rowsDeleted.Add(row);
        }

        /// <summary>
        /// Mirrors the row overload; a descriptor that was never stored is forgotten rather than
        /// dropped.
        /// </summary>
        public void RegisterDeleted(IRowDescriptor rowDescriptor)
        {
            if (IsNew(rowDescriptor))
            {
                rowDescriptorsNew.RemoveAll(rd => string.Compare(rd.TableName,
                    rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
                return;
            }
            else
            {
                if (IsClean(rowDescriptor))
                    rowDescriptorsClean.RemoveAll(rd => string.Compare(rd.TableName,
                        rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
                if (IsDirty(rowDescriptor))
                    rowDescriptorsDirty.RemoveAll(rd => string.Compare(rd.TableName,
                        rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
            }

            if (!IsDeleted(rowDescriptor))
                rowDescriptorsDeleted.Add(rowDescriptor);
        }

        public void Commit()
        {
            // Proper ordering is important - wrong rows could be of wrong type otherwise!

            foreach (var rd in rowDescriptorsNew)
            {
                // New and dirty descriptors are both written with Store, and new and dirty rows
                // both with RowWrite, so the mappers do not distinguish insert from update here.
                RowDescriptorMapper.Store(connection.ConnectionStringToDataBase, connection.DBMSType, rd);
                rowDescriptorsClean.Add(rd);
            }
            rowDescriptorsNew.Clear();

            // Descriptors are stored before any rows are written, and rows are deleted before any
            // descriptor is dropped.
            foreach (var r in rowsNew)
            {
                RowMapper.RowWrite(connection.ConnectionStringToDataBase, connection.DBMSType, r);
                rowsClean.Add(r);
            }
            rowsNew.Clear();

            foreach (var rd in rowDescriptorsDirty)
            {
                RowDescriptorMapper.Store(connection.ConnectionStringToDataBase, connection.DBMSType, rd);
                rowDescriptorsClean.Add(rd);
            }
            rowDescriptorsDirty.Clear();

            foreach (var r in rowsDirty)
            {
                RowMapper.RowWrite(connection.ConnectionStringToDataBase, connection.DBMSType, r);
                rowsClean.Add(r);
            }
            rowsDirty.Clear();

            // Deleted rows are not added to clean, so after commit they report state Unknown.
            foreach (var r in rowsDeleted)
                RowMapper.RowDelete(connection.ConnectionStringToDataBase, connection.DBMSType, r);
            rowsDeleted.Clear();

            // Drop gets only the table name, so all rows of that table go along with the
            // descriptor.
            foreach (var rd in rowDescriptorsDeleted)
                RowDescriptorMapper.Drop(connection.ConnectionStringToDataBase, connection.DBMSType, rd.TableName);
            rowDescriptorsDeleted.Clear();
        }

        /// <summary>
        /// The clean lists are kept. A row that was clean and then registered dirty is no longer in
        /// clean, so after Rollback it reports Unknown rather than Clean.
        /// </summary>
        public void Rollback()
        {
            rowsNew.Clear();
            rowDescriptorsNew.Clear();
            rowsDirty.Clear();
            rowDescriptorsDirty.Clear();
            rowsDeleted.Clear();
            rowDescriptorsDeleted.Clear();
        }

        /// <summary>
        /// Each check is a linear scan of its list, so the cost grows with the number of tracked
        /// objects.
        /// </summary>
        public bool IsNew(IRow row) { return rowsNew.Any(r => r.PrimaryKey.Equals(row.PrimaryKey)); }
        public bool IsNew(IRowDescriptor rowDescriptor)
        {
            return rowDescriptorsNew.Any(rd => String.Compare(rd.TableName,
                rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public bool IsClean(IRow row) { return rowsClean.Any(r => r.PrimaryKey.Equals(row.PrimaryKey)); }
        public bool IsClean(IRowDescriptor rowDescriptor)
        {
            return rowDescriptorsClean.Any(rd => String.Compare(rd.TableName,
                rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public bool IsDirty(IRow row) { return rowsDirty.Any(r => r.PrimaryKey.Equals(row.PrimaryKey)); }
        public bool IsDirty(IRowDescriptor rowDescriptor)
        {
            return rowDescriptorsDirty.Any(rd => String.Compare(rd.TableName,
                rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public bool IsDeleted(IRow row) { return rowsDeleted.Any(r => r.PrimaryKey.Equals(row.PrimaryKey)); }
        public bool IsDeleted(IRowDescriptor rowDescriptor)
        {
            return rowDescriptorsDeleted.Any(rd => String.Compare(rd.TableName,
                rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// States are checked in a fixed order, New, Clean, Deleted, Dirty, and the first match
        /// wins. The Register methods keep a key in at most one list, so the order only matters if
        /// the lists were changed some other way. Unknown means the unit of work does not track the
        /// object.
        /// </summary>
        public Interfaces.Enums.StateInUoW GetState(IRow row)
        {
            if (IsNew(row))
                return Interfaces.Enums.StateInUoW.New;
            if (IsClean(row))
                return Interfaces.Enums.StateInUoW.Clean;
            if (IsDeleted(row))
                return Interfaces.Enums.StateInUoW.Deleted;
            if (IsDirty(row))
                return Interfaces.Enums.StateInUoW.Dirty;

            return Interfaces.Enums.StateInUoW.Unknown;
        }

        /// <summary>
        /// Uses the same fixed check order as the row overload, keyed by case-insensitive table
        /// name.
        /// </summary>
        public Interfaces.Enums.StateInUoW GetState(IRowDescriptor rowDescriptor)
        {
            if (IsNew(rowDescriptor))
                return Interfaces.Enums.StateInUoW.New;
            if (IsClean(rowDescriptor))
                return Interfaces.Enums.StateInUoW.Clean;
            if (IsDeleted(rowDescriptor))
                return Interfaces.Enums.StateInUoW.Deleted;
            if (IsDirty(rowDescriptor))
                return Interfaces.Enums.StateInUoW.Dirty;

            return Interfaces.Enums.StateInUoW.Unknown;
        }
    }
}
