/*
 * Lets the user build a keyframe animation of the scene's viewer objects by posing them by hand.
 * The constructor wires a Player to a single Animation of 1000 time units that loops, and
 * RenderFrame keeps the time slider and label in step while it plays. Pressing Record snapshots
 * every object's world matrix. Each KeyFrame press then gives a matrix track, keyed at the
 * player's current position, to every object whose matrix differs from that snapshot or that is no
 * longer in it. The KeyFrames tree mirrors this, with one child per object and one grandchild per
 * key time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DentalBaseDotNet;
using DentalBaseDotNet.Animation;
using DentalConfig;
using DentalData;

namespace DentalHelperLib.Animation
    {
    /// <summary>
    /// Interaction logic for AnimationManagerControl.xaml
    /// </summary>
    public partial class AnimationManagerControl : UserControl, IDisposable
        {
        private DentalData.Scene _scene { get; set; }

        private Jaw _jaw { get; set; }
        /// <summary>
        /// Also set when the constructor gets a null scene or jaw; the control then skips
        /// InitializeComponent and Dispose does nothing.
        /// </summary>
        private bool _disposed = false;

        private Player _player = null;

        private DentalBaseDotNet.Animation.Animation _animation = null;

        /// <summary>
        /// Pose of each object when recording started; an object's entry is removed once it gets a
        /// keyframe.
        /// </summary>
        private Dictionary<ViewerObject, Matrix4> _snapShot;
        /// <summary>
        /// Root tree item named after the scene; its children are objects and their children are
        /// key times as text.
        /// </summary>
        private MenuItem _tree;
        public int Duration
            {
            get
                {
                // Zero when there is no animation, as after Dispose or after a constructor call
                // with null arguments.
                if(_animation == null)
                    return 0;
                return _animation.Duration;
                }
            }

        public AnimationManagerControl(Scene scene, Jaw jaw)
            {
            //  Check arguments for validity.
            if(scene == null || jaw == null)
                {
                _disposed = true;
                return;
                }
            _scene = scene;
            _jaw = jaw;

            InitializeComponent();

            DataContext = this;

            VisualTreeConfigurator.Walk( this );

            _player = new Player( _scene );
            _animation = new DentalBaseDotNet.Animation.Animation();
            _animation.Duration = 1000;
            // Each rendered frame moves the slider and the time label to that frame's time.
            _animation.RenderFramesEvent += RenderFrame;
            AnimationDuration.Text = Duration.ToString();
            AnimationTimeSlider.Maximum = Duration;
            _player.Enqueue( _animation );
            _player.Loop = true;

            _tree = new MenuItem( _scene.Name + "(Scene)" );

            KeyFrames.Items.Add( _tree );
            }

        public void Dispose()
            {
            Dispose( true );
            GC.SuppressFinalize( this );
            }

        protected virtual void Dispose(bool disposing)
            {
            if(_disposed)
                return;

            // Only this path releases the player and the animation; a second call returns early
            // because of the flag.
            if(disposing)
                {
                if(_scene != null)
                    _scene = null;
                if(_jaw != null)
                    _jaw = null;
                if(_player != null)
                    {
                    _player.Dispose();
                    _player = null;
                    }
                if(_animation != null)
                    {
                    _animation.Clear();
                    _animation.Dispose();
                    _animation = null;
                    }
                }

            _disposed = true;
            }

        void RenderFrame(DentalBaseDotNet.Animation.Animation animation, int time, FrameSet frameSet)
            {
            AnimationTimeSlider.Value = time;
            AnimationTime.Text = time.ToString();
            }

        private void PlayButtonClicked(object sender, RoutedEventArgs e)
            {
            if(PlayButton.IsChecked == true)
                {
                _player.Play();
                }
            else
                {
                _player.Pause();
                }
            }

        private void SaveButtonClicked(object sender, RoutedEventArgs e)
            {
            }

        private void LoadButtonClicked(object sender, RoutedEventArgs e)
            {
            }

        private void RecordButtonClicked(object sender, RoutedEventArgs e)
            {
            if(RecordButton.IsChecked == true)
                {
                if(_snapShot == null)
                    _snapShot = new Dictionary<ViewerObject, Matrix4>();

                // Entries for objects already present are overwritten, so pressing Record again
                // restarts the snapshot from the current poses.
                foreach(ViewerObject viewerObject in _scene.ViewerObjects)
                    _snapShot[viewerObject] = viewerObject.MatrixToWorld;
                }
            else
                _snapShot.Clear();
            }

        private void KeyFrameButtonClicked(object sender, RoutedEventArgs e)
            {
            if(_snapShot == null)
                return;

            foreach(ViewerObject viewerObject in _scene.ViewerObjects)
                {
                // Example: record with objects A and B, move A, then press at position 500. A gets
                // a new track with frames at 0 (the snapshot pose) and 500, and B is skipped. A
                // then leaves the snapshot, so every later press keys A again even if it did not
                // move.
                if(!_snapShot.ContainsKey( viewerObject ) || _snapShot[viewerObject] != viewerObject.MatrixToWorld)
                    {
                    Track track = _animation.Get( viewerObject, DentalBaseDotNet.Animation.ValueType.Matrix );
                    // The result may be null, so the key time label below is added only when an
                    // item was found.
                    MenuItem treeItem = _tree.Get( viewerObject.Name );
                    // A new track starts with the recorded pose at time 0, or the current pose if
                    // none was recorded, so playback begins from where the object stood.
                    if(track == null)
                        {
                        track = new ViewerObjectMatrixTrack( viewerObject );
                        _animation.Append( new TrackIdentifier( viewerObject, DentalBaseDotNet.Animation.ValueType.Matrix ), track );
                        track.Insert( 0, new MatrixFrame( _snapShot.TryGetValue( viewerObject, out Matrix4 startMatrix ) ? startMatrix : viewerObject.MatrixToWorld ) );

                        treeItem = new MenuItem( viewerObject.Name );

                        _tree.Items.Add( treeItem );
                        treeItem.Items.Add( new MenuItem( "0" ) );

                        }
                    if(_snapShot.ContainsKey( viewerObject ))
                        _snapShot.Remove( viewerObject );

                    // Keys go at the player's current position, which playback or the time slider
                    // sets.
                    int frameTime = _player.Position;
                    if(treeItem != null) treeItem.Items.Add( new MenuItem( $"{frameTime}" ) );
                    track.Insert( frameTime, new MatrixFrame( viewerObject.MatrixToWorld ) );
                    }
                }
            }

        private void AnimationDurationChanged(object sender, RoutedEventArgs e)
            {
            // Non-numeric text leaves the duration unchanged.
            if(!int.TryParse( AnimationDuration.Text, out int newLength ))
                return;
            _animation.Duration = newLength;
            AnimationTimeSlider.Maximum = Duration;
            }

        private void AnimationTimeSliderChanged(object sender, RoutedEventArgs e)
            {
            int newTime = (int)AnimationTimeSlider.Value;
            // Dragging the slider seeks the player, so the next keyframe is placed at this time.
            _player.Position = newTime;
            AnimationTime.Text = newTime.ToString();
            }

        private void LoopClicked(object sender, RoutedEventArgs e)
            {
            // An indeterminate checkbox counts as not looping.
            _animation.Loop = Loop.IsChecked.GetValueOrDefault();
            }
        }
    }
