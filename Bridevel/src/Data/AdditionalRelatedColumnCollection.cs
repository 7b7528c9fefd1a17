/*
 * A typed wrapper over CollectionBase that keeps AdditionalRelatedColumn items in its inner list
 * and offers add, insert, search, remove and array copies with that type. Each change goes through
 * List, so the CollectionBase hooks below run on every one.
 */
using System;
using System.ComponentModel;
using System.Collections;

namespace Bridevel.Data
{
	/// <summary>
	/// Hides the type from editor member lists and marks it as not bindable as a list source.
	/// </summary>
	[EditorBrowsable( EditorBrowsableState.Never )]
	[ListBindable( false )]
	
	public class AdditionalRelatedColumnCollection : CollectionBase
	{
		#region ' Constructors '
		
		public AdditionalRelatedColumnCollection()
		{
		}
		
		#endregion

		public AdditionalRelatedColumn this[ int index ]
		{
			// The cast throws InvalidCastException if the slot holds another type.
			get{ return ( AdditionalRelatedColumn )List[index]; }
		}
		
		public int Add( AdditionalRelatedColumn additionalRelatedColumn )
		{
			// Returns the zero-based position the item landed at, e.g. 0 for the first add.
			return List.Add( additionalRelatedColumn );
		}
		
		public void AddRange( AdditionalRelatedColumn[] additionalRelatedColumns )
		{
			// Items are added one at a time, so a failure midway keeps the earlier ones.
			foreach ( AdditionalRelatedColumn additionalRelatedColumn in additionalRelatedColumns )
				List.Add( additionalRelatedColumn );
		}
		
		public void Insert( int index, AdditionalRelatedColumn additionalRelatedColumn )
		{
			List.Insert( index, additionalRelatedColumn );
		}
		
		public bool Contains( AdditionalRelatedColumn additionalRelatedColumn )
		{
			return List.Contains( additionalRelatedColumn );
		}
		
		public int IndexOf( AdditionalRelatedColumn additionalRelatedColumn )
		{
			return List.IndexOf( additionalRelatedColumn );
		}
		
		public void CopyTo( Array array, int index )
		{
			List.CopyTo( array, index );
		}
		
		public void Remove( AdditionalRelatedColumn additionalRelatedColumn )
		{
			List.Remove( additionalRelatedColumn );
		}
		
		public bool ShouldPersistAll
		{
			get{ return true; }
		}
		
		public AdditionalRelatedColumn[] ToArray()
		{
			// Sized from Count, so an empty collection yields an empty array rather than null.
			AdditionalRelatedColumn[] array = new AdditionalRelatedColumn[List.Count];
			List.CopyTo( array, 0 );
			return array;
		}
		
		protected override void OnClear()
		{
			// Each hook passes straight to CollectionBase, whose default does nothing.
			base.OnClear();
		}
		
		protected override void OnSet( int index, object oldValue, object newValue )
		{
			base.OnSet( index, oldValue, newValue );
		}
		
		protected override void OnInsert( int index, object objectValue )
		{
			base.OnInsert( index, objectValue );
		}
		
		protected override void OnRemove( int index, object objectValue )
		{
			base.OnRemove( index, objectValue );
		}
 
	}
}
