/*
 * Builds 16×16×16 micro-voxel occupancy grids for slabs, stairs, fences and walls. Slabs clone a
 * library template. The other shapes start from an empty grid and mark cells through FillBox or,
 * for stairs, through a per-cell rule that SetRotated turns by whole quarter turns about the
 * vertical axis. All box ranges are half-open, so a fill from 6 to 10 covers cells 6 through 9.
 * Arguments are checked before any cell is written, so invalid input throws without leaving a
 * partial shape.
 */
using System;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public static class VoxelPlay4MicroVoxelPrototypeFactory
    {
        /// <summary>
        /// Cells per grid edge; Half splits the grid into lower and upper, left and right, and
        /// front and back halves.
        /// </summary>
        private const int Size=16;
        private const int Half=Size/2;
        /// <summary>
        /// The low four bits of the connection masks, one bit per cardinal side.
        /// </summary>
        private const int AllFenceConnections=15;
        private const int AllWallConnections=15;

        public static MicroVoxels CreateSlab(bool upper)
        {
            // Clones the shared template, so callers can change the result without touching the
            // template.
            MicroVoxels prototype=(upper?MicroVoxels.topHalfVoxelTemplate:
                MicroVoxels.bottomHalfDefaultVoxelTemplate).Clone();
            prototype.prototype=null;prototype.needsMeshDataUpdate=true;
            return prototype;
        }

        /// <summary>
        /// Overload for straight stairs.
        /// </summary>
        public static MicroVoxels CreateStairs(
            bool inverted,int yawQuarterTurns)
        {
            return CreateStairs(
                inverted,yawQuarterTurns,VoxelPlay4StairShape.Straight);
        }

        /// <summary>
        /// Every cell below Half, or from Half upward when inverted, is filled to form the base
        /// slab, and cells in the raised region are filled at every height. Yaw is a quarter-turn
        /// count from 0 to 3.
        /// </summary>
        public static MicroVoxels CreateStairs(
            bool inverted,int yawQuarterTurns,VoxelPlay4StairShape shape)
        {
            ValidateYaw(yawQuarterTurns);
            if(shape<VoxelPlay4StairShape.Straight||
                shape>VoxelPlay4StairShape.OuterRight)
                throw new ArgumentOutOfRangeException(nameof(shape));
            MicroVoxels result=new MicroVoxels();
            for(int y=0;y<Size;y++)
                for(int sourceZ=0;sourceZ<Size;sourceZ++)
                    for(int sourceX=0;sourceX<Size;sourceX++)
                    {
                        bool raisedRegion=IsRaisedRegion(
                            shape,sourceX,sourceZ);
                        // Example: with inverted false, cell (x 3, y 12, z 10) is filled in a
                        // straight stair because z 10 is in the back half, while (3, 12, 2) stays
                        // empty.
                        bool occupied=inverted?y>=Half||raisedRegion:
                            y<Half||raisedRegion;
                        if(occupied)SetRotated(
                            result,sourceX,y,sourceZ,yawQuarterTurns);
                    }
            return result;
        }

        public static MicroVoxels CreateFence(
            VoxelPlay4FenceConnections connections)
        {
            // Any bit outside the low four, such as 16, throws.
            if((connections&~(VoxelPlay4FenceConnections)AllFenceConnections)!=0)
                throw new ArgumentOutOfRangeException(nameof(connections),
                    "Fence connections must be a four-bit cardinal mask.");
            MicroVoxels result=new MicroVoxels();
            // Central post, 4×4 cells across and full height.
            FillBox(result,6,10,0,Size,6,10);
            // Each connected side adds rails running from the post out to that face.
            if((connections&VoxelPlay4FenceConnections.NegativeX)!=0)
                FillRails(result,0,6,6,10);
            if((connections&VoxelPlay4FenceConnections.PositiveX)!=0)
                FillRails(result,10,Size,6,10);
            if((connections&VoxelPlay4FenceConnections.NegativeZ)!=0)
                FillRails(result,6,10,0,6);
            if((connections&VoxelPlay4FenceConnections.PositiveZ)!=0)
                FillRails(result,6,10,10,Size);
            return result;
        }

        public static MicroVoxels CreateWall(
            VoxelPlay4WallConnections connections)
        {
            if((connections&~(VoxelPlay4WallConnections)AllWallConnections)!=0)
                throw new ArgumentOutOfRangeException(nameof(connections),
                    "Wall connections must be a four-bit cardinal mask.");
            MicroVoxels result=new MicroVoxels();
            FillBox(result,6,10,0,Size,6,10); // One shared column.
            // Each connected side adds a full-height arm, 4 cells thick, from the column to that
            // face, so opposite connections form a straight wall section.
            if((connections&VoxelPlay4WallConnections.NegativeX)!=0)
                FillBox(result,0,6,0,Size,6,10);
            if((connections&VoxelPlay4WallConnections.PositiveX)!=0)
                FillBox(result,10,Size,0,Size,6,10);
            if((connections&VoxelPlay4WallConnections.NegativeZ)!=0)
                FillBox(result,6,10,0,Size,0,6);
            if((connections&VoxelPlay4WallConnections.PositiveZ)!=0)
                FillBox(result,6,10,0,Size,10,Size);
            return result;
        }

        /// <summary>
        /// Two bars, each 2 cells high, at y 4–5 and y 10–11 over the given footprint.
        /// </summary>
        private static void FillRails(MicroVoxels result,int minX,int maxX,
            int minZ,int maxZ)
        {
            FillBox(result,minX,maxX,4,6,minZ,maxZ);
            FillBox(result,minX,maxX,10,12,minZ,maxZ);
        }

        /// <summary>
        /// Straight raises the back half (z ≥ 8). The Inner shapes add the left or right half as
        /// well, covering three quarters of the footprint, and the Outer shapes keep only the
        /// back-left or back-right quarter.
        /// </summary>
        private static bool IsRaisedRegion(
            VoxelPlay4StairShape shape,int x,int z)
        {
            bool upstairs=z>=Half;
            bool left=x<Half;
            bool right=x>=Half;
            switch(shape)
            {
                case VoxelPlay4StairShape.Straight:return upstairs;
                case VoxelPlay4StairShape.InnerLeft:return upstairs||left;
                case VoxelPlay4StairShape.InnerRight:return upstairs||right;
                case VoxelPlay4StairShape.OuterLeft:return upstairs&&left;
                case VoxelPlay4StairShape.OuterRight:return upstairs&&right;
                default:throw new ArgumentOutOfRangeException(nameof(shape));
            }
        }

        private static void FillBox(MicroVoxels result,int minX,int maxX,
            int minY,int maxY,int minZ,int maxZ)
        {
            for(int y=minY;y<maxY;y++)
                for(int z=minZ;z<maxZ;z++)
                    for(int x=minX;x<maxX;x++)result.SetOccupied(x,y,z);
        }

        /// <summary>
        /// Rotates the cell about the grid centre; for example, source (x 0, z 15) lands at (15,
        /// 15) after one turn, (15, 0) after two and (0, 0) after three. Each turn permutes the
        /// cells, so the number of filled cells is unchanged.
        /// </summary>
        private static void SetRotated(MicroVoxels result,
            int sourceX,int y,int sourceZ,int yawQuarterTurns)
        {
            int x,z;
            switch(yawQuarterTurns)
            {
                case 0:x=sourceX;z=sourceZ;break;
                case 1:x=sourceZ;z=Size-1-sourceX;break;
                case 2:x=Size-1-sourceX;z=Size-1-sourceZ;break;
                case 3:x=Size-1-sourceZ;z=sourceX;break;
                default:throw new ArgumentOutOfRangeException(
                    nameof(yawQuarterTurns));
            }
            result.SetOccupied(x,y,z);
        }

        /// <summary>
        /// Called before any cell is written, so a bad yaw fails early.
        /// </summary>
        private static void ValidateYaw(int yawQuarterTurns)
        {
            if(yawQuarterTurns<0||yawQuarterTurns>3)
                throw new ArgumentOutOfRangeException(
                    nameof(yawQuarterTurns),
                    "Yaw must be a quarter-turn index from 0 through 3.");
        }
    }
}
