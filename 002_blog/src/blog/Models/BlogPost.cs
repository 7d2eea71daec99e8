/*
 * Post entity stored in BlogPosts, keyed by a Guid, with a virtual BlogComments collection EF can
 * lazy-load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Blog.Models
{
    public class BlogPost
    {
        public Guid BlogPostId { get; set; }
        public string Image { get; set; }
        public string Title { get; set; }
        public string Post { get; set; }
        public string Video { get; set; }
        /// <summary>
        /// Sets the label that scaffolded views and LabelFor/DisplayNameFor show for Author.
        /// </summary>
        [Display(Name ="Posted By")]
        public string Author { get; set; }
        public DateTime DatePosted { get; set; }
        public int Likes { get; set; }
        public virtual IList<BlogComment> BlogComments { get; set; }


    }
}
