/*
 * Estimates how many devices this server can carry. It fits a numl linear regression to a fixed
 * table that pairs CPU count, memory in GB and disk in GB with a device count, then applies the
 * fit to this machine's own figures. Initialize measures the machine and trains the model on the
 * thread pool. The private constructor starts Initialize itself. Until training ends, _model is
 * null and Recommend returns 0.
 */
using numl.Math.LinearAlgebra;
using numl.Supervised.Regression;
using System;
using System.Threading;

namespace BelsaRix.Maintain.Performance
{
    public class Recommender
    {
        private float _memorySizeGb = 0;

        /// <summary>
        /// This is the size of every ready drive added together, not only the drive holding the web
        /// application.
        /// </summary>
        private float _diskSizeGb = 0;

        private MemoryPerformer _memoryPerformer = null;

        private DiskPerformer _diskPerformer = null;

        /// <summary>
        /// The model stays null until LearnFromData has finished on the pool thread.
        /// </summary>
        private LinearRegressionModel _model = null;

        public void Initialize()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                _memoryPerformer = new MemoryPerformer();
                //单位换算：KB --> GB
                _memorySizeGb = _memoryPerformer.TotalSizeKb / 1024f / 1024f;
                _diskPerformer = new DiskPerformer();
                //单位换算：KB --> GB
                _diskSizeGb = _diskPerformer.GetTotalDiskSizeKb() / 1024f / 1024f;
                // Training starts only after both machine figures are set, although Recommend
                // reads those fields only once _model is set.
                LearnFromData();
            });
        }

        /// <summary>
        /// 使用linear regression根据服务器性能数据训练数据
        /// </summary>
        private void LearnFromData()
        {
            //特征矩阵
            //X 行：样本数量    列：特征数量(CPU颗数  内存信息  硬盘信息)
            Matrix X = new Matrix(SystemDatas);
            //标签值
            Vector Y = new Vector(DeviceCounts);            
            // The generator runs at most 200 iterations with a learning rate of 0.02, and Lambda 0
            // adds no regularization penalty.
            LinearRegressionGenerator generator = new LinearRegressionGenerator();
            generator.LearningRate = 0.02;
            generator.MaxIterations = 200;
            generator.Lambda = 0;
            // The generator is given copies of X and Y.
            _model = (LinearRegressionModel)generator.Generate(X.Copy(), Y.Copy());
        }

        /// <summary>
        /// 根据当前系统各项数值，推荐当前服务器能够承受的设备数量
        /// </summary>
        /// <returns></returns>
        public int Recommend()
        {
            if (_model != null)
                return (int)_model.Predict(new Vector(new double[] { Environment.ProcessorCount, _memorySizeGb, _diskSizeGb }));
            return 0;
        }

        private Recommender()
        {
            Initialize();
        }

        /// <summary>
        ///  CPU颗数 内存信息(GB) 硬盘信息(GB)
        /// </summary>
        private static double[,] SystemDatas = new double[,]
        {
            { 8, 8, 300 },
            { 12, 12, 600 },
            { 16, 16, 900 },
            { 24, 24, 1200 },
            { 32, 32, 1500 },
            { 40, 40, 1800 },
            { 48, 48, 2100 },
            { 56, 56, 2400 },
            { 64, 64, 2700 },
            { 64, 64, 3000 },
        };

        /// <summary>
        /// These are the labels for the rows of SystemDatas; the first row, { 8, 8, 300 }, maps to
        /// 10,000 devices.
        /// </summary>
        private static double[] DeviceCounts = new double[]
        {
            10000,20000,30000,40000,50000,60000,70000,80000,90000,100000,
        };
    }
}
