/*
 * Tracks the chosen image and the task step. Picking a different file resets the step to
 * TASK_SELECT_FILE, while re-picking the same file changes nothing.
 */
namespace PaintMagic
{
    internal class SvgDigitalTask
    {
        public enum Task_Step { TASK_INIT = 0, TASK_SELECT_FILE, TASK_IMG_DIGIT};

        public Task_Step task_step=Task_Step.TASK_INIT;
        public string select_image = "";
        public void SelectImage(string file)
        {
            if(select_image!=file)
            {
                select_image = file;
                task_step = Task_Step.TASK_SELECT_FILE;
            }
        }

    }
}
