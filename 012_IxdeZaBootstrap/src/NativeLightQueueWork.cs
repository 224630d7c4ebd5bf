/*
 * Reserves storage from a NativeStorageBudget and holds a flat object array split into equal rows,
 * one row per credit. Create or Combined sizes a row from the queue values and reserves the bytes
 * before allocating the array. Each Begin then spends one credit and opens the next row, Keep
 * fills that row in order, and Dispose drops the array and returns the reservation. Begin and
 * Dispose must run on the thread that constructed the instance.
 */
using System;
using System.Threading;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap
{
    internal sealed class NativeLightQueueWork : IDisposable
    {
        private readonly int _thread=
            Thread.CurrentThread.ManagedThreadId;
        private NativeStorageBudget.GrowingReservation _payment;
        private object[] _boxes;
        /// <summary>
        /// Cells per row; the rows sit back to back in _boxes.
        /// </summary>
        private int _width;
        private int _credits;
        /// <summary>
        /// _cursor is the next cell Keep writes; _end is one past the last cell of the current row.
        /// </summary>
        private int _cursor;
        private int _end;
        internal static NativeLightQueueWork Create(
            NativeStorageBudget budget,
            NativeLightQueueValues v,
            int credits,
            bool scan=true)
        {
            if(credits<1)throw new ArgumentOutOfRangeException("credits");
            long baseSlots=0,heightSlots=0;
            // Backing kind 0 counts as a base backing; any other kind counts as height.
            for(int i=0;i<v.Backings;i++)
            {if(v.BackingKind[i]==0)
            baseSlots+=v.Nodes[i].Length;
            else heightSlots+=v.Nodes[i].Length;}
            // Row width is one cell per list, two per base node and three per height node: 2
            // lists, 5 base nodes and 3 height nodes give 2+10+9 = 21 cells and 64+320+288 = 672
            // ordinary bytes per credit.
            long width=checked(v.Lists+2*baseSlots+3*heightSlots);
            long ordinary=checked(32L*v.Lists+64*baseSlots+96*heightSlots);
            // Without scan the list term becomes a constant 4 cells and 128 bytes, so the row no
            // longer depends on Lists.
            if(!scan)
            {width=checked(4+2*baseSlots+3*heightSlots);
            ordinary=checked(128+64*baseSlots+
                96*heightSlots);}
            long cells=checked(width*credits);
            // Guards the int casts for the array length below; the checked arithmetic above
            // already rejects long overflow.
            if(cells>int.MaxValue)throw new
                InvalidOperationException(
                "CURRENT light queue work exceeds bounded array.");
            long slot=checked(4192+NativeBoundaryLayout.ArrayBytes(8,(int)cells)+
                ordinary*credits);
            NativeStorageBudget.GrowingReservation payment=
                budget.ReserveGrowing(slot);try
            {
                NativeLightQueueWork r=new NativeLightQueueWork();
                // If allocating the array throws, payment is still set, so the catch releases the
                // reservation.
                r._payment=payment;r._boxes=new object[(int)cells];
                // Nulling the local once r holds the reservation keeps the catch from releasing
                // it.
                r._width=(int)width;r._credits=credits;payment=null;return r;
            }catch{if(payment!=null)payment.Dispose();throw;}
        }
        internal static NativeLightQueueWork Combined(
            NativeStorageBudget budget,
            NativeLightQueueValues a,
            NativeLightQueueValues b,
            int credits)
        {
            if(credits<1)throw new ArgumentOutOfRangeException(
                "credits");
            long width=0,ordinary=0;
            // Both value sets add up at Create's scan rates, so one array holds rows wide enough
            // for both.
            foreach(NativeLightQueueValues v in new[]{a,b})
            {width=checked(width+v.Lists);ordinary=checked(ordinary+
                32L*v.Lists);
            for(int i=0;i<v.Backings;i++)
            {long n=v.Nodes[i].Length;
            width=checked(width+(v.BackingKind[i]==0?2L:3L)*n);
            ordinary=checked(ordinary+(v.BackingKind[i]==0?64L:
                96L)*n);}}
            long cells=checked(width*credits);
            if(cells>int.MaxValue)throw new
                InvalidOperationException(
                "CURRENT light queue combined work exceeds bounded array.");
            long slot=checked(4192+NativeBoundaryLayout.ArrayBytes(8,(int)cells)+
                ordinary*credits);
            NativeStorageBudget.GrowingReservation payment=
                budget.ReserveGrowing(slot);try
            {
                NativeLightQueueWork r=new NativeLightQueueWork();
                r._payment=payment;r._boxes=new object[(int)cells];
                r._width=(int)width;r._credits=credits;payment=null;return r;
            }catch{if(payment!=null)payment.Dispose();throw;}
        }
        internal void Begin()
        {
            NativeBoundaryLayout.Need(_thread==Thread.CurrentThread.
                ManagedThreadId && _credits>0 && _boxes!=null);
            _credits--;
            // Rows are taken from the front: with 3 credits the first Begin leaves 2 and sets the
            // cursor to (3-2-1)*width = 0, the second to width, the third to 2*width.
            _cursor=checked((_boxes.Length/_width-_credits-1)*_width);
            _end=checked(_cursor+_width);
        }
        internal void Keep(object value)
        {
            // At most width values fit per Begin; one more before the next Begin fails this check.
            NativeBoundaryLayout.Need(_boxes!=null&&_cursor<_end);
            _boxes[_cursor++]=value;
        }
        internal void RequireCredits(int count)
        {
            // Checks that at least count further Begin calls remain, without spending any.
            NativeBoundaryLayout.Need(_boxes!=null&&_credits>=count);
        }
        public void Dispose()
        {
            NativeBoundaryLayout.Need(
                _thread==Thread.CurrentThread.ManagedThreadId);
            // A second Dispose finds _payment already null and does not release the reservation
            // twice.
            _boxes=null;
            if(_payment!=null){_payment.Dispose();_payment=null;}
        }
    }
}
